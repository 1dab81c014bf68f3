/*
 * Holds a serialized list of anchor and pivot presets and copies one preset, or a blend of two,
 * onto a RectTransform passed in by the caller. Indices are clamped into the list's range. Both
 * methods return false and leave the target unchanged when the list is missing or empty.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Utilities.HelperComponents
{
    [RequireComponent(typeof(RectTransform))]
    public class RectTransformPresets : MonoBehaviour
    {
        [SerializeField]
        private List<Preset> _presets;

        /// <summary>
        /// Creates the list on first access, so callers can add presets to a component whose list
        /// was never serialized.
        /// </summary>
        public List<Preset> Presets { get { return _presets == null ? _presets = new List<Preset>() : _presets; } }

        public bool Apply(int presetId, RectTransform rectTransform)
        {
            if (_presets == null || _presets.Count == 0)
                return false;

            // Clamping means, with three presets, id -1 uses preset 0 and id 7 uses preset 2.
            Preset preset = _presets[Mathf.Clamp(presetId, 0, _presets.Count - 1)];
            // Only anchors and pivot are set; sizeDelta and anchoredPosition keep their current
            // values.
            rectTransform.anchorMax = preset.AnchorMax;
            rectTransform.anchorMin = preset.AnchorMin;
            rectTransform.pivot = preset.Pivot;
            return true;
        }

        public bool Lerp(int idxA, int idxB, float t, RectTransform target)
        {
            if (_presets == null || _presets.Count == 0)
                return false;

            Preset presetA = _presets[Mathf.Clamp(idxA, 0, _presets.Count - 1)];
            Preset presetB = _presets[Mathf.Clamp(idxB, 0, _presets.Count - 1)];

            // Vector2.Lerp clamps t to 0..1; with t 0.25 an anchorMax going from (0,0) to (1,1)
            // becomes (0.25,0.25).
            target.anchorMax = Vector2.Lerp(presetA.AnchorMax, presetB.AnchorMax, t);
            target.anchorMin = Vector2.Lerp(presetA.AnchorMin, presetB.AnchorMin, t);
            target.pivot = Vector2.Lerp(presetA.Pivot, presetB.Pivot, t);
            return true;
        }

        [System.Serializable]
        public struct Preset
        {
            public Vector2 AnchorMin;
            public Vector2 AnchorMax;
            public Vector2 Pivot;

            public Preset(Vector2 anchorMin, Vector2 anchorMax, Vector2 pivot)
            {
                AnchorMin = anchorMin;
                AnchorMax = anchorMax;
                Pivot = pivot;
            }

            /// <summary>
            /// Compares all three vectors with Unity's Vector2 ==, which treats nearly equal
            /// vectors as equal.
            /// </summary>
            public static bool operator ==(Preset a, Preset b)
            {
                return a.AnchorMax == b.AnchorMax && a.AnchorMin == b.AnchorMin && a.Pivot == b.Pivot;
            }

            public static bool operator !=(Preset a, Preset b)
            {
                return a.AnchorMax != b.AnchorMax || a.AnchorMin != b.AnchorMin || a.Pivot != b.Pivot;
            }
        }
    }
}
