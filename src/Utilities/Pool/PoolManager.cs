using System.Collections.Generic;
using Assets.Puzzle.Scripts.Utility;
using UnityEngine;

namespace Assets.Utilities.Pool
{
    public class PoolManager : MonoBehaviour
    {
        #region Static members

        private static PoolManager _poolManager;
        private bool _initialized;                  // is initialization done
        private static bool _appIsQuiting;          // to avoid double destruction of this component

        /// <summary>
        /// The single instance of PoolManager
        /// </summary>
        public static PoolManager Instance
        {
            get
            {
                if (_poolManager != null)
                    return _poolManager;

                PoolManager poolManager = FindObjectOfType<PoolManager>()
                                          ?? new GameObject(typeof (PoolManager).Name + "(Singleton)").AddComponent<PoolManager>();
                return (_poolManager ?? (_poolManager = poolManager)).Init();
            }
        }

        #endregion Static members

        [SerializeField]
        private PoolData[] _toInstantiate;

        private Dictionary<string, GameObjectsPool> _pools;

        /// <summary>
        /// Access to pools by pool name
        /// </summary>
        /// <param name="poolName">name of the pool</param>
        /// <returns>corresponding pool, null if not found</returns>
        public GameObjectsPool this[string poolName]
        {
            get
            {
                if (_pools.ContainsKey(poolName))
                    return _pools[poolName];
                return null;
            }
        }

        #region Pool handling methods

        /// <summary>
        /// Adds a new pool
        /// </summary>
        /// <param name="prefab">prefab to instantiate</param>
        /// <param name="poolName">name of the pool</param>
        /// <param name="initialNumber">number of initial created objects</param>
        /// <param name="parent">parent transform of the pool objects</param>
        /// <returns>null when a pool with the name already exists</returns>
        public GameObjectsPool Add(GameObject prefab, string poolName, int initialNumber, Transform parent = null)
        {
            if (_pools.ContainsKey(poolName))
                return null;

            if (parent == null)
            {
                var poolParent = new GameObject(poolName + "(Container)");
                poolParent.transform.parent = transform;
                parent = poolParent.transform;
            }
            var pool = new GameObjectsPool(prefab, parent, initialNumber < 0 ? 0 : initialNumber);
            _pools[poolName] = pool;
            return pool;
        }

        /// <summary>
        /// Removes a pool. Objects which belong to this pool won't return to the pool anymore. This should be only used for clean up and destroy a pool.
        /// </summary>
        /// <param name="pool">pool which should be removed</param>
        /// <returns>true on success, false when the pool don't exists</returns>
        public bool Remove(GameObjectsPool pool)
        {
            foreach (KeyValuePair<string, GameObjectsPool> entry in _pools)
            {
                if (entry.Value == pool)
                {
                    _pools.Remove(entry.Key);
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Removes a pool by pool name. Objects which belong to this pool won't return to the pool anymore. This method should be only used for clean up and destroy a pool.
        /// </summary>
        /// <param name="poolName">name of the pool that should be removed</param>
        /// <returns>removed pool, null on fail</returns>
        public GameObjectsPool Remove(string poolName)
        {
            if (_pools.ContainsKey(poolName))
            {
                GameObjectsPool result = _pools[poolName];
                _pools.Remove(poolName);
                return result;
            }
            return null;
        }

        /// <summary>
        /// Removes a pool and destroys it's objects.
        /// </summary>
        /// <param name="pool">pool to destroy</param>
        /// <returns>true on success, false when the pool don't exist</returns>
        public bool Destroy(GameObjectsPool pool)
        {
            if (Remove(pool))
            {
                pool.DestroyAll();
                return true;
            }
            return false;
        }

        /// <summary>
        /// Removes a pool and destroys it's objects.
        /// </summary>
        /// <param name="poolName">name of the pool that should be removed</param>
        /// <returns>true on success, false when the pool don't exist</returns>
        public bool Destroy(string poolName)
        {
            GameObjectsPool pool = Remove(poolName);
            if (pool != null)
            {
                pool.DestroyAll();
                return true;
            }
            return false;
        }

        #endregion Pool handling methods

        #region Protected/Privat methods

        // Check for duplication
        void Awake()
        {
            if (_poolManager != null && _poolManager != this)
            {
                Destroy(gameObject);
                return;
            }
            _poolManager = this;
            Init();
        }

        void OnApplicationQuit()
        {
            _appIsQuiting = true;
        }

        void OnDestroy()
        {
            if (_appIsQuiting)
                return;

            if (_poolManager == this)
            {
                foreach (var pool in _pools.Values)
                    pool.DestroyAll();
                _poolManager = null;
            }
        }

        // Initialize all pools
        private PoolManager Init()
        {
            if (!_initialized)
            {
                _pools = new Dictionary<string, GameObjectsPool>();

                for (int i = 0; i < _toInstantiate.Length; i++)
                {
                    PoolData poolData = _toInstantiate[i];

                    if (!_pools.ContainsKey(poolData.Name))
                    {
                        Transform poolParent = poolData.Parent;
                        if (poolParent == null)
                        {
                            var go = new GameObject(poolData.Name + "(Container)");
                            go.transform.parent = transform;
                            poolParent = go.transform;
                        }
                        _pools[poolData.Name] = new GameObjectsPool(poolData.Prefab, poolParent, poolData.InitialNumber);
                    }
                    else
                        Debug.LogWarning("PoolManager: can't instantiate '" + poolData.Name + "', a pool with this name already exist!");
                }

                _initialized = true;
            }
            return this;
        }

        #endregion Protected/Privat methods
    }
}
