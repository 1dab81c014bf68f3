/*
 * An int kept masked in memory: the value is stored xor a random key. The default value has key 0
 * and masked value 0, so it reads 0. Equality, hashing and the text form go by the value; the byte
 * form is the key followed by the masked value, 4 bytes each.
 */
using System;
using System.Collections.Generic;

namespace Assets.Utilities.Types.Encoded
{
    public struct EncodedInt : IEquatable<EncodedInt>
    {
        private const int Size = 8;

        private int _key;
        private int _masked;

        public EncodedInt(int value)
        {
            // Next gives 0 to int.MaxValue - 1, so the key's sign bit is always clear and the
            // masked value keeps the sign of the value.
            _key = Random.Shared.Next();
            _masked = value ^ _key;
        }

        /// <summary>
        /// Setting picks a fresh key.
        /// </summary>
        public int Value
        {
            get { return _masked ^ _key; }
            set
            {
                _key = Random.Shared.Next();
                _masked = value ^ _key;
            }
        }

        /// <summary>
        /// The bytes carry the instance's own key, so two instances of the same value almost always
        /// give different bytes. Compare values, not byte forms.
        /// </summary>
        public static byte[] ToByteArray(EncodedInt encodedInt)
        {
            var bytes = new byte[Size];
            Write(encodedInt, bytes, 0);
            return bytes;
        }

        public static EncodedInt FromByteArray(byte[] bytes)
        {
            // Needs at least 8 bytes, or BitConverter throws; bytes past the first 8 are ignored.
            return Read(bytes, 0);
        }

        /// <summary>
        /// The byte forms of the list, one after another.
        /// </summary>
        public static byte[] GetBytes(List<EncodedInt> encodedInts)
        {
            var bytes = new byte[encodedInts.Count * Size];
            for (var i = 0; i < encodedInts.Count; i++)
            {
                Write(encodedInts[i], bytes, i * Size);
            }
            return bytes;
        }

        public static EncodedInt[] GetEncodedInts(byte[] bytes)
        {
            // Integer division drops a trailing partial entry: 20 bytes give 2 values, and the
            // last 4 bytes are not read.
            var encodedInts = new EncodedInt[bytes.Length / Size];
            for (var i = 0; i < encodedInts.Length; i++)
            {
                encodedInts[i] = Read(bytes, i * Size);
            }
            return encodedInts;
        }

        private static void Write(EncodedInt encodedInt, byte[] bytes, int offset)
        {
            // BitConverter uses the machine's byte order, so the byte form reads back the same
            // value only on a machine of the same endianness.
            BitConverter.GetBytes(encodedInt._key).CopyTo(bytes, offset);
            BitConverter.GetBytes(encodedInt._masked).CopyTo(bytes, offset + 4);
        }

        private static EncodedInt Read(byte[] bytes, int offset)
        {
            // The stored key is kept rather than renewed, so Value comes back exactly as it was
            // written.
            return new EncodedInt
            {
                _key = BitConverter.ToInt32(bytes, offset),
                _masked = BitConverter.ToInt32(bytes, offset + 4)
            };
        }

        public override string ToString()
        {
            return Value.ToString();
        }

        /// <summary>
        /// Equality ignores the keys: two instances with different keys and the same value are
        /// equal and hash alike.
        /// </summary>
        public bool Equals(EncodedInt other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            return obj is EncodedInt other && Equals(other);
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }

        /// <summary>
        /// Gives a new instance with a fresh key. In the default unchecked context, int.MaxValue +
        /// 1 wraps to int.MinValue.
        /// </summary>
        public static EncodedInt operator ++(EncodedInt a)
        {
            return new EncodedInt(a.Value + 1);
        }

        public static EncodedInt operator +(EncodedInt a, EncodedInt b)
        {
            return new EncodedInt(a.Value + b.Value);
        }

        public static bool operator ==(EncodedInt a, EncodedInt b)
        {
            return a.Value == b.Value;
        }

        public static bool operator !=(EncodedInt a, EncodedInt b)
        {
            return a.Value != b.Value;
        }

        /// <summary>
        /// Compares the decoded value with a plain int, so x == 0 holds for the default instance.
        /// </summary>
        public static bool operator ==(EncodedInt a, int b)
        {
            return a.Value == b;
        }

        public static bool operator !=(EncodedInt a, int b)
        {
            return a.Value != b;
        }

        public static bool operator >=(EncodedInt a, EncodedInt b)
        {
            return a.Value >= b.Value;
        }

        public static bool operator <=(EncodedInt a, EncodedInt b)
        {
            return a.Value <= b.Value;
        }
    }
}
