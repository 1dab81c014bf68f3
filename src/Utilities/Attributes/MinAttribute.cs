/*
 * Marks a serialized number that must not go below min.
 */
using UnityEngine;

namespace Assets.Utilities.Attributes
{
    public class MinAttribute : PropertyAttribute
    {
        public readonly float min;

        public MinAttribute(float min)
        {
            this.min = min;
        }
    }
}
