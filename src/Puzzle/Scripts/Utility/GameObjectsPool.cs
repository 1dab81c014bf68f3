/*
 * Keeps reusable instances of one prefab: idle instances sit in a stack, and handed-out ones are
 * linked into a doubly linked chain through a hidden Storable component added to each instance.
 * Get pops an idle instance or creates one, puts it at the front of the chain, calls Init on its
 * IPoolableGameObject components and sets it active or inactive. An instance comes back through
 * Storable.Store, which unlinks it and pushes it on the stack, while StoreAll and DestroyAll
 * handle the whole chain at once. The enumerables wrap the live stack and chain as GameObjects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace Assets.Puzzle.Scripts.Utility
{
    public class GameObjectsPool
    {
        private readonly GameObject _prefab;
        private readonly Transform _parent;
        /// <summary>
        /// Running number put into each new instance's name. It grows on every instantiation and is
        /// never reset, so names stay unique within this pool.
        /// </summary>
        private int _idCounter;
        private readonly Stack<Storable> _storedInstances;
        /// <summary>
        /// Head of the in-use chain, which is the most recently handed-out instance, or null when
        /// nothing is in use.
        /// </summary>
        private Storable _inUseRef;
        /// <summary>
        /// Length of the in-use chain, kept in step by Get, Store, StoreAll and DestroyAll.
        /// </summary>
        private int _inUseCounter;

        public GameObjectsPool(GameObject prefab, Transform parent, int initialNumber = 0)
        {
            _storedInstances = new Stack<Storable>();

            _prefab = prefab.gameObject;
            _parent = parent;
            for (int i = 0; i < initialNumber; i++)
            {
                GameObject instance = UnityEngine.Object.Instantiate(_prefab);
                instance.transform.SetParent(_parent);
                // Instantiate names the copy "<prefab>(Clone)", so with a prefab named Tile the
                // first instance becomes "Tile(0)" and the next "Tile(1)".
                instance.name = instance.name.Replace("Clone", _idCounter.ToString());
                // Pre-created instances start inactive and go straight to the stack, so their Init
                // only runs once Get hands them out.
                instance.SetActive(false);
                Storable storable = instance.AddComponent<Storable>();
                storable.hideFlags = HideFlags.HideInInspector;
                storable.Pool = this;
                // Caches the IPoolableGameObject components once; components of that type added
                // later are not seen by Init or Deinit unless this runs again.
                storable.UpdatePoolableGameObjectInterfaces();
                _storedInstances.Push(storable);
                ++_idCounter;
            }
        }

        public int StoredInstancesCount { get { return _storedInstances.Count; } }

        public int UsedInstancesCount { get { return _inUseCounter; } }

        public IEnumerable<GameObject> StoredElements { get { return new StackToGameObjectEnumerable(_storedInstances); } }
        public IEnumerable<GameObject> InUseElements { get { return new StorableChainToGameObjectEnumerable(_inUseRef); } }

        /// <summary>
        /// Takes the top idle instance, or instantiates a new one when the stack is empty, so the
        /// pool grows on demand with no upper limit.
        /// </summary>
        public GameObject Get(bool active = true)
        {
            GameObject go;
            Storable storable;
            if (_storedInstances.Count > 0)
            {
                storable = _storedInstances.Pop();
                go = storable.gameObject;
            }
            else
            {
                go = UnityEngine.Object.Instantiate(_prefab);
                go.transform.SetParent(_parent);
                go.name = go.name.Replace("Clone", _idCounter.ToString());
                storable = go.AddComponent<Storable>();
                storable.hideFlags = HideFlags.HideInInspector;
                storable.Pool = this;
                storable.UpdatePoolableGameObjectInterfaces();
                ++_idCounter;
            }

            // The instance becomes the new head, so the chain runs newest first, and InUseElements
            // yields instances in that order.
            if (_inUseRef == null)
                _inUseRef = storable;
            else
            {
                storable.Next = _inUseRef;
                _inUseRef.Previous = storable;
                _inUseRef = storable;
            }
            ++_inUseCounter;
            // Each poolable component receives the Storable, through which it can later return the
            // instance to the pool.
            for (int i = 0; i < storable.PoolableGameObjects.Length; i++)
                storable.PoolableGameObjects[i].Init(storable);
            // An instance taken from the stack is inactive, so Init has finished before activation
            // triggers its OnEnable.
            go.SetActive(active);
            return go;
        }

        /// <summary>
        /// Walks the chain from the head, deactivating and deinitialising each instance and pushing
        /// it on the stack. It ends with a null head and a zero counter.
        /// </summary>
        public void StoreAll()
        {
            while (_inUseRef != null)
            {
                _inUseRef.gameObject.SetActive(false);
                for (int i = 0; i < _inUseRef.PoolableGameObjects.Length; i++)
                    _inUseRef.PoolableGameObjects[i].Deinit();
                _storedInstances.Push(_inUseRef);
                // Next is still read after the push, because pushing does not change the links.
                _inUseRef = _inUseRef.Next;
            }

            _inUseCounter = 0;
        }

        /// <summary>
        /// Destroys the handed-out instances first, then the idle ones. A failure on an idle
        /// instance is only counted, and one error with the last exception and the count is logged
        /// after the loop.
        /// </summary>
        public void DestroyAll()
        {
            while (_inUseRef != null)
            {
                GameObject instance = _inUseRef.gameObject;
                _inUseRef = _inUseRef.Next;
                UnityEngine.Object.Destroy(instance);
            }
            _inUseCounter = 0;

            Exception lastException = null;
            int counter = 0;
            foreach (Storable storable in _storedInstances)
            {
                try
                {
                    UnityEngine.Object.Destroy(storable.gameObject);
                }
                catch (Exception exception)
                {
                    lastException = exception;
                    ++counter;
                }
            }
            _storedInstances.Clear();
            if (counter > 0)
                Debug.LogError("name: " + _prefab.name + "\n" + lastException + "\nnumber: " + counter);

            _inUseRef = null;
        }

        /// <summary>
        /// Reached only through Storable.Store. The instance must currently be in the chain,
        /// because the unlinking below relies on its Previous and Next.
        /// </summary>
        private void Store(Storable storable)
        {
            storable.gameObject.SetActive(false);
            for (int i = 0; i < storable.PoolableGameObjects.Length; i++)
                storable.PoolableGameObjects[i].Deinit();
            // Puts the instance back under the pool's parent in case it was moved while in use.
            storable.transform.SetParent(_parent);
            // Removing the head promotes its successor and clears that successor's back link. Any
            // other instance is bridged over by joining its neighbours.
            if (storable == _inUseRef)
            {
                _inUseRef = _inUseRef.Next;
                if (_inUseRef != null)
                    _inUseRef.Previous = null;
            }
            else
            {
                storable.Previous.Next = storable.Next;
                if (storable.Next != null)
                    storable.Next.Previous = storable.Previous;
            }

            --_inUseCounter;
            _storedInstances.Push(storable);
        }

        #region Temporal GameObject wrapper for pooling

        private class Storable : MonoBehaviour, IStorable
        {
            [HideInInspector]
            public GameObjectsPool Pool;
            [HideInInspector]
            public Storable Next;
            [HideInInspector]
            public Storable Previous;
            [HideInInspector]
            public IPoolableGameObject[] PoolableGameObjects;
            /// <summary>
            /// Collects every IPoolableGameObject on the instance's GameObject, in the order
            /// GetComponents returns them.
            /// </summary>
            public void UpdatePoolableGameObjectInterfaces()
            {
                PoolableGameObjects = gameObject.GetComponents<IPoolableGameObject>();
            }

            public void Store()
            {
                Pool.Store(this);
            }
        }

        private class StorableChainToGameObjectEnumerable : IEnumerable<GameObject>
        {
            private readonly Storable _storable;

            public StorableChainToGameObjectEnumerable(Storable storable)
            {
                _storable = storable;
            }

            public IEnumerator<GameObject> GetEnumerator()
            {
                return new StorableChainToGameObjectEnumerator(_storable);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        private class StorableChainToGameObjectEnumerator : IEnumerator<GameObject>
        {
            private Storable _storable;
            private Storable _current;

            public StorableChainToGameObjectEnumerator(Storable storable)
            {
                _storable = storable;
            }

            public bool MoveNext()
            {
                // A null _current means iteration has not started, so the first call yields the
                // head captured when InUseElements was read. An instance added to the chain
                // afterwards is not visited.
                _current = _current == null ? _storable : _current.Next;
                return _current != null;
            }

            public void Reset()
            {
                _current = null;
            }

            public GameObject Current
            {
                get
                {
                    try
                    {
                        // Reading Current before the first MoveNext, or after it returned false,
                        // throws; the exception is logged and then rethrown.
                        return _current.gameObject;
                    }
                    catch (NullReferenceException exception)
                    {
                        Debug.LogError(exception);
                        throw;
                    }
                }
            }

            object IEnumerator.Current { get { return Current; } }

            public void Dispose()
            {
                _current = null;
                _storable = null;
            }
        }

        private class StackToGameObjectEnumerable : IEnumerable<GameObject>
        {
            private readonly Stack<Storable> _storables;

            public StackToGameObjectEnumerable(Stack<Storable> storable)
            {
                _storables = storable;
            }

            public IEnumerator<GameObject> GetEnumerator()
            {
                // A Stack enumerates from the top, so the first element is the one the next Get
                // would pop.
                return new StackToGameObjectEnumerator(_storables.GetEnumerator());
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return GetEnumerator();
            }
        }

        private class StackToGameObjectEnumerator : IEnumerator<GameObject>
        {
            private readonly IEnumerator<Storable> _storablesEnumerator;

            public StackToGameObjectEnumerator(IEnumerator<Storable> storablesEnumerator)
            {
                _storablesEnumerator = storablesEnumerator;
            }

            public bool MoveNext()
            {
                return _storablesEnumerator.MoveNext();
            }

            public void Reset()
            {
                _storablesEnumerator.Reset();
            }

            public GameObject Current
            {
                get
                {
                    if (_storablesEnumerator.Current != null)
                        return _storablesEnumerator.Current.gameObject;
                    else
                        throw new NullReferenceException();
                }
            }

            object IEnumerator.Current { get { return Current; } }

            public void Dispose()
            {
                _storablesEnumerator.Dispose();
            }
        }

        #endregion
    }
}
