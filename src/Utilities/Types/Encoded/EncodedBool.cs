/*
 * Stores a bool as one of two random integers picked per instance, one in 0–499 meaning false and
 * one in 500–999 meaning true. Value decodes by comparing the stored integer with the true marker.
 * Equality, hashing, ToString and the mixed bool operators all go through Value.
 */
using System;

namespace Assets.Utilities.Types.Encoded
{
    public class EncodedBool : IEquatable<EncodedBool>
    {
        private readonly int _valid;
        private readonly int _invalid;

        /// <summary>
        /// Holds either _valid or _invalid.
        /// </summary>
        private int _value;
        private bool _bool;     // do not touch it

        public EncodedBool()
        {
            // Next(0,500) yields 0–499 and Next(500,1000) yields 500–999, so the two markers never
            // coincide.
            _invalid = new Random().Next(0, 500);
            _valid = new Random().Next(500, 1000);
            _value = _invalid;
            _bool = false;
        }

        public EncodedBool(bool value)
        {
            _invalid = new Random().Next(0, 500);
            _valid = new Random().Next(500, 1000);
            _value = value ? _valid : _invalid;
            _bool = value;
        }

        public bool Value
        {
            // Any stored integer other than _valid decodes as false, and each read refreshes
            // _bool.
            get { return _bool = (_value == _valid); }
            set
            {
                _value = value ? _valid : _invalid;
                _bool = value;
            }
        }

        #region Stuff

        public override string ToString()
        {
            return Value.ToString();
        }

        #region Equals

        public bool Equals(EncodedBool other)
        {
            // Compares decoded values, so two instances with different markers but the same bool
            // are equal.
            return !ReferenceEquals(other, null) && Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(null, obj)) return false;
            var other = obj as EncodedBool;
            return !ReferenceEquals(other, null) && Equals(other);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        #region Operators

        public static bool operator ==(EncodedBool a, EncodedBool b)
        {
            // Two null references are equal; a null and a non-null reference are not.
            return ReferenceEquals(a, null) ? ReferenceEquals(b, null) : a.Equals(b);
        }

        public static bool operator !=(EncodedBool a, EncodedBool b)
        {
            return !(a == b);
        }

        /// <summary>
        /// a must not be null, because a.Value is read directly.
        /// </summary>
        public static bool operator ==(EncodedBool a, bool b)
        {
            return a.Value == b;
        }

        public static bool operator !=(EncodedBool a, bool b)
        {
            return a.Value != b;
        }

        public static bool operator ==(bool a, EncodedBool b)
        {
            // b must not be null, because b.Value is read directly.
            return a == b.Value;
        }

        public static bool operator !=(bool a, EncodedBool b)
        {
            return a != b.Value;
        }

        #endregion

        #endregion

        #endregion
    }
}
