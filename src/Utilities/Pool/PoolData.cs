/*
 * One pool that PoolManager creates at start: its name, the prefab it instantiates, the parent of
 * the instances (a container is made when none is set) and how many are made up front.
 */
using UnityEngine;

namespace Assets.Utilities.Pool
{
    [System.Serializable]
    public class PoolData
    {
        public string Name;
        public GameObject Prefab;
        public Transform Parent;
        public int InitialNumber;
    }
}
