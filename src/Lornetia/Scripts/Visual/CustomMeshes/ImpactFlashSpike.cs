/*
 * Holds settings for the mesh on this object: top and bottom y values with their normals, an x
 * vector and x normal, a rotation and a white-color switch. Each field is serialized for the
 * Inspector. Each is also exposed by a public property with a plain getter and setter, so other
 * code can change it at runtime. MeshFilter and MeshRenderer are required on the same object.
 */
using Assets.Utilities.Attributes;
using UnityEngine;

namespace Assets.Lornetia.Scripts.Visual.CustomMeshes
{
    [RequireComponent(typeof(MeshFilter))]
    [RequireComponent(typeof(MeshRenderer))]
    public class ImpactFlashSpike : MonoBehaviour
    {
        [SerializeField]
        private bool _applyWhiteColor;

        /// <summary>
        /// Marked Min(0), but the YTop setter does no range check of its own and stores any value;
        /// the same holds for _yBottom and YBottom.
        /// </summary>
        [SerializeField, Min(0)]
        private float _yTop = 1;

        [SerializeField]
        private float _yTopNormal = 1;

        [SerializeField, Min(0)]
        private float _yBottom = 1;

        [SerializeField]
        private float _yBottomNormal = 1;

        [SerializeField]
        private Vector2 _xLAndR = new Vector2(1, 0);

        [SerializeField]
        private float _xNormal = 1;

        /// <summary>
        /// Defaults to Vector3.zero; the Rotation property replaces the whole vector at once.
        /// </summary>
        [SerializeField]
        private Vector3 _rotation = Vector3.zero;

        public float YTop
        {
            get { return _yTop; }
            set { _yTop = value; }
        }

        public float YBottom
        {
            get { return _yBottom; }
            set { _yBottom = value; }
        }

        public Vector2 XLAndR
        {
            get { return _xLAndR; }
            set { _xLAndR = value; }
        }

        public bool ApplyWhiteColor
        {
            get { return _applyWhiteColor; }
            set { _applyWhiteColor = value; }
        }

        public float YTopNormal
        {
            get { return _yTopNormal; }
            set { _yTopNormal = value; }
        }

        public float YBottomNormal
        {
            get { return _yBottomNormal; }
            set { _yBottomNormal = value; }
        }

        public float XNormal
        {
            get { return _xNormal; }
            set { _xNormal = value; }
        }

        public Vector3 Rotation
        {
            get { return _rotation; }
            set { _rotation = value; }
        }
    }
}
