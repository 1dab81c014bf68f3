/*
 * Holds a serialized list of local position, scale and rotation presets and copies one preset, or
 * a blend of two, onto a Transform passed in by the caller. Indices are clamped into the list's
 * range. Both methods return false without touching the target when the list is missing or empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Utilities.HelperComponents
{
    [RequireComponent(typeof (Transform))]
    public class TransformPresets : MonoBehaviour
    {
        [SerializeField]
        private List<Preset> _presets;

        /// <summary>
        /// Creates the list on first access, so presets can be added even if none were serialized.
        /// </summary>
        public List<Preset> Presets { get { return _presets == null ? _presets = new List<Preset>() : _presets; } }

        public bool Apply(int presetId, Transform target)
        {
            if (_presets == null || _presets.Count == 0)
                return false;

            // With four presets, id -2 uses preset 0 and id 9 uses preset 3.
            Preset preset = _presets[Mathf.Clamp(presetId, 0, _presets.Count - 1)];
            // All values are local, so they are relative to the target's parent.
            target.localPosition = preset.Position;
            target.localScale = preset.Scale;
            target.localRotation = preset.Rotation;
            return true;
        }

        public bool Lerp(int idxA, int idxB, float t, Transform target)
        {
            if (_presets == null || _presets.Count == 0)
                return false;

            Preset presetA = _presets[Mathf.Clamp(idxA, 0, _presets.Count - 1)];
            Preset presetB = _presets[Mathf.Clamp(idxB, 0, _presets.Count - 1)];

            // Vector3.Lerp clamps t to 0..1; with t 0.5 a scale going from (1,1,1) to (3,3,3)
            // becomes (2,2,2).
            target.localPosition = Vector3.Lerp(presetA.Position, presetB.Position, t);
            target.localScale = Vector3.Lerp(presetA.Scale, presetB.Scale, t);
            // Quaternion.Lerp also clamps t and normalises the result.
            target.localRotation = Quaternion.Lerp(presetA.Rotation, presetB.Rotation, t);
            return true;
        }

        [System.Serializable]
        public struct Preset
        {
            public Vector3 Position;
            public Vector3 Scale;
            public Quaternion Rotation;

            public Preset(Vector3 position, Vector3 scale, Quaternion rotation)
            {
                Position = position;
                Scale = scale;
                Rotation = rotation;
            }

            public static bool operator ==(Preset a, Preset b)
            {
                // Unity's Vector3 and Quaternion == operators treat nearly equal values as equal.
                return a.Position == b.Position && a.Scale == b.Scale && a.Rotation == b.Rotation;
            }

            public static bool operator !=(Preset a, Preset b)
            {
                return a.Position != b.Position || a.Scale != b.Scale || a.Rotation != b.Rotation;
            }
        }
    }
}
