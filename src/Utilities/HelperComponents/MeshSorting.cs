/*
 * Exposes the sorting layer and sorting order of the MeshRenderer on the same GameObject, and
 * keeps a serialized copy of each value last set.
 */
using UnityEngine;

namespace Assets.Utilities.HelperComponents
{
    public class MeshSorting : MonoBehaviour
    {
        [SerializeField]
        private int _sortingLayerId;

        [SerializeField]
        private int _sortingOrder;

        public int SortingLayerId
        {
            // Reads the renderer, not the serialized field, so it reports any value set on the
            // renderer elsewhere.
            get { return GetComponent<MeshRenderer>().sortingLayerID; }
            set
            {
                // An invalid id is replaced by the id of the "Default" layer and a warning is
                // logged.
                if (!SortingLayer.IsValid(value))
                {
                    Debug.LogWarning(name + ": This renderer has an invalid layer-id, resetting to default.");
                    _sortingLayerId = SortingLayer.NameToID("Default");
                }
                else
                    _sortingLayerId = value;
                GetComponent<MeshRenderer>().sortingLayerID = _sortingLayerId;
            }
        }

        public int SortingOrder
        {
            get { return GetComponent<MeshRenderer>().sortingOrder; }
            // The chained assignment writes the same value to the field and to the renderer.
            set { GetComponent<MeshRenderer>().sortingOrder = _sortingOrder = value; }
        }
    }
}
