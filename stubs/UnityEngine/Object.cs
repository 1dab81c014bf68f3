// Stand-in for the game engine: the object model (objects, game objects, components, transforms)
// and the lifecycle messages a scene sends to its components. Written from what the game calls.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSave = 52, HideAndDontSave = 61 }

    public class Object
    {
        private string _name;
        internal bool Destroyed;

        public HideFlags hideFlags { get; set; }

        public virtual string name { get => _name; set => _name = value; }

        public static bool operator ==(Object a, Object b)
        {
            var aNull = a is null || a.Destroyed;
            var bNull = b is null || b.Destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);

        public static implicit operator bool(Object o) => o != null;

        public override bool Equals(object other) => other is Object o ? this == o : other == null && Destroyed;

        public override int GetHashCode() => base.GetHashCode();

        public override string ToString() => name;

        /// <summary>Copies a game object with its children and its components' fields, named "X(Clone)".</summary>
        public static T Instantiate<T>(T original) where T : Object
        {
            // Only a game object or a component is handled here, where Unity's Instantiate also
            // copies other objects such as a ScriptableObject. The copy then takes every instance
            // field declared below MonoBehaviour by reflection, private and non-serialized ones
            // included, where Unity copies only serialized data and leaves other fields at their
            // defaults.
            var source = original as GameObject ?? (original as Component)?.gameObject;
            var map = new Dictionary<Object, Object>();
            var clone = source.CloneTree(null, map);
            clone.name = source.name + "(Clone)";
            foreach (var pair in map.Where(p => p.Key is Component && !(p.Key is Transform)))
            {
                CopyFields(pair.Key, pair.Value, map);
            }
            if (source.activeSelf)
            {
                clone.SetActive(true);
            }
            return (T)map[original];
        }

        /// <summary>
        /// Destruction happens at once in this stub, with OnDisable and OnDestroy sent during the
        /// call, where Unity delays it to the end of the current frame. A Transform passed here is
        /// only marked destroyed, while Unity refuses that with an error.
        /// </summary>
        public static void Destroy(Object obj)
        {
            if (obj == null)
            {
                return;
            }
            if (obj is GameObject go)
            {
                go.DestroyTree();
            }
            else if (obj is Component component && !(component is Transform))
            {
                component.gameObject.RemoveComponent(component);
            }
            else
            {
                obj.Destroyed = true;
            }
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (var go in GameObject.All.ToArray())
            {
                if (go.activeInHierarchy && go.GetComponent<T>() is T found)
                {
                    return found;
                }
            }
            return null;
        }

        private static void CopyFields(Object from, Object to, Dictionary<Object, Object> map)
        {
            for (var type = from.GetType(); type != typeof(MonoBehaviour) && type != typeof(Behaviour) && type != typeof(Component); type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    var value = field.GetValue(from);
                    if (value is Object o && map.TryGetValue(o, out var mapped))
                    {
                        value = mapped;
                    }
                    else if (value is Array array && typeof(Object).IsAssignableFrom(array.GetType().GetElementType()))
                    {
                        var copy = (Array)array.Clone();
                        for (var i = 0; i < copy.Length; i++)
                        {
                            if (copy.GetValue(i) is Object element && map.TryGetValue(element, out var mappedElement))
                            {
                                copy.SetValue(mappedElement, i);
                            }
                        }
                        value = copy;
                    }
                    field.SetValue(to, value);
                }
            }
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> All = new List<GameObject>();
        private readonly List<Component> _components = new List<Component>();
        private bool _activeSelf = true;

        public GameObject() : this("New Game Object") { }

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
            All.Add(this);
        }

        public Transform transform { get; private set; }

        public bool activeSelf => _activeSelf;

        public bool activeInHierarchy => _activeSelf && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (_activeSelf == value || Destroyed)
            {
                return;
            }
            var was = activeInHierarchy;
            _activeSelf = value;
            if (was != activeInHierarchy)
            {
                Propagate(!was);
            }
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        public Component AddComponent(Type type)
        {
            foreach (RequireComponent required in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(required.m_Type) == null)
                {
                    AddComponent(required.m_Type);
                }
            }
            var component = (Component)Activator.CreateInstance(type, true);
            InitSerializedCollections(component);
            if (component is RectTransform rect)
            {
                transform.MoveTo(rect);
                _components[0] = transform = rect;
                rect.GameObjectRef = this;
                return rect;
            }
            Attach(component);
            if (activeInHierarchy)
            {
                component.Activated();
            }
            return component;
        }

        /// <summary>As the engine's serializer does for a new component: serialized arrays and lists start empty, not null.</summary>
        private static void InitSerializedCollections(Component component)
        {
            for (var type = component.GetType(); type != typeof(MonoBehaviour) && type != typeof(Component) && type != null; type = type.BaseType)
            {
                foreach (var field in type.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (!JsonUtility.IsSerialized(field) || field.IsInitOnly || field.GetValue(component) != null)
                    {
                        continue;
                    }
                    if (field.FieldType.IsArray)
                    {
                        field.SetValue(component, Array.CreateInstance(field.FieldType.GetElementType(), 0));
                    }
                    else if (field.FieldType.IsGenericType && field.FieldType.GetGenericTypeDefinition() == typeof(List<>))
                    {
                        field.SetValue(component, Activator.CreateInstance(field.FieldType));
                    }
                }
            }
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));

        public Component GetComponent(Type type) => _components.FirstOrDefault(c => type.IsInstanceOfType(c) && !c.Destroyed);

        public T[] GetComponents<T>() => _components.Where(c => c is T && !c.Destroyed).Cast<T>().ToArray();

        internal void Attach(Component component)
        {
            component.GameObjectRef = this;
            _components.Add(component);
            if (component is MonoBehaviour behaviour)
            {
                MonoBehaviour.All.Add(behaviour);
            }
        }

        internal void RemoveComponent(Component component)
        {
            component.Deactivated();
            component.Destroying();
            component.Destroyed = true;
            _components.Remove(component);
            MonoBehaviour.All.Remove(component as MonoBehaviour);
        }

        internal void Propagate(bool active)
        {
            foreach (var component in _components.ToArray())
            {
                if (activeInHierarchy != active)
                {
                    return;
                }
                if (active)
                {
                    component.Activated();
                }
                else
                {
                    component.Deactivated();
                }
            }
            foreach (var child in transform.Children.ToArray())
            {
                if (child.gameObject.activeSelf && activeInHierarchy == active)
                {
                    child.gameObject.Propagate(active);
                }
            }
        }

        internal void DestroyTree()
        {
            if (Destroyed)
            {
                return;
            }
            if (activeInHierarchy)
            {
                Propagate(false);
            }
            foreach (var child in transform.Children.ToArray())
            {
                child.gameObject.DestroyTree();
            }
            foreach (var component in _components.ToArray())
            {
                RemoveComponent(component);
            }
            transform.SetParent(null, false);
            Destroyed = true;
            All.Remove(this);
        }

        internal GameObject CloneTree(Transform parent, Dictionary<Object, Object> map)
        {
            var clone = new GameObject(name) { _activeSelf = false };
            map[this] = clone;
            if (transform is RectTransform)
            {
                clone.AddComponent<RectTransform>();
            }
            map[transform] = clone.transform;
            clone.transform.SetParent(parent, false);
            clone.transform.localPosition = transform.localPosition;
            clone.transform.localRotation = transform.localRotation;
            clone.transform.localScale = transform.localScale;
            foreach (var component in _components.Skip(1))
            {
                var copy = (Component)Activator.CreateInstance(component.GetType(), true);
                clone.Attach(copy);
                map[component] = copy;
            }
            foreach (var child in transform.Children)
            {
                var childClone = child.gameObject.CloneTree(clone.transform, map);
                childClone._activeSelf = child.gameObject.activeSelf;
            }
            return clone;
        }
    }

    public class Component : Object
    {
        internal GameObject GameObjectRef;

        public GameObject gameObject => GameObjectRef;

        public Transform transform => GameObjectRef.transform;

        public override string name { get => GameObjectRef.name; set => GameObjectRef.name = value; }

        public T GetComponent<T>() => GameObjectRef.GetComponent<T>();

        public T[] GetComponents<T>() => GameObjectRef.GetComponents<T>();

        internal virtual void Activated() { }

        internal virtual void Deactivated() { }

        internal virtual void Destroying() { }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;
        internal bool Awoken;
        internal bool EnabledCalled;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value)
                {
                    return;
                }
                _enabled = value;
                if (Awoken && gameObject.activeInHierarchy)
                {
                    if (value)
                    {
                        Activated();
                    }
                    else
                    {
                        Disabled();
                    }
                }
            }
        }

        public bool isActiveAndEnabled => _enabled && !Destroyed && gameObject.activeInHierarchy;

        internal override void Activated()
        {
            if (!Awoken)
            {
                Awoken = true;
                Send("Awake");
            }
            if (_enabled && !EnabledCalled && !Destroyed && gameObject.activeInHierarchy)
            {
                EnabledCalled = true;
                Send("OnEnable");
            }
        }

        internal override void Deactivated() => Disabled();

        internal override void Destroying()
        {
            if (Awoken)
            {
                Send("OnDestroy");
            }
        }

        private void Disabled()
        {
            if (EnabledCalled)
            {
                EnabledCalled = false;
                Send("OnDisable");
            }
        }

        internal virtual void Send(string message) { }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> All = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        internal bool Started;

        public Coroutine StartCoroutine(System.Collections.IEnumerator routine)
        {
            if (!gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            return Coroutine.Start(this, routine);
        }

        public void StopCoroutine(Coroutine routine) => routine?.Stop();

        public void StopAllCoroutines() => Coroutine.StopAll(this);

        internal override void Deactivated()
        {
            base.Deactivated();
            StopAllCoroutines();
        }

        /// <summary>Calls a message method (Awake, Update, ...) by name, private or public, as the engine does.</summary>
        internal override void Send(string message)
        {
            var key = (GetType(), message);
            if (!Messages.TryGetValue(key, out var method))
            {
                for (var type = GetType(); method == null && type != typeof(MonoBehaviour); type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                Messages[key] = method;
            }
            try
            {
                method?.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException);
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs in this stub, where Unity also sends Awake and OnEnable to a
        /// newly created ScriptableObject.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component
    {
        internal readonly List<Transform> Children = new List<Transform>();
        private Transform _parent;

        public Vector3 localPosition { get; set; }

        public Quaternion localRotation { get; set; } = Quaternion.identity;

        public Vector3 localScale { get; set; } = Vector3.one;

        public Quaternion rotation => _parent == null ? localRotation : _parent.rotation * localRotation;

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.position + _parent.rotation * Vector3.Scale(_parent.lossyScale, localPosition);
            set
            {
                if (_parent == null)
                {
                    localPosition = value;
                    return;
                }
                var local = Quaternion.Inverse(_parent.rotation) * (value - _parent.position);
                var scale = _parent.lossyScale;
                localPosition = new Vector3(local.x / scale.x, local.y / scale.y, local.z / scale.z);
            }
        }

        public Transform parent { get => _parent; set => SetParent(value); }

        public void SetParent(Transform newParent) => SetParent(newParent, true);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            var go = gameObject;
            var was = go.activeInHierarchy;
            var world = position;
            _parent?.Children.Remove(this);
            _parent = newParent;
            newParent?.Children.Add(this);
            if (worldPositionStays)
            {
                position = world;
            }
            if (was != go.activeInHierarchy)
            {
                go.Propagate(!was);
            }
        }

        /// <summary>Hands parent, children and pose to the RectTransform that replaces this one.</summary>
        internal void MoveTo(Transform other)
        {
            other.localPosition = localPosition;
            other.localRotation = localRotation;
            other.localScale = localScale;
            other._parent = _parent;
            if (_parent != null)
            {
                _parent.Children[_parent.Children.IndexOf(this)] = other;
            }
            foreach (var child in Children)
            {
                child._parent = other;
                other.Children.Add(child);
            }
        }
    }

    public class RectTransform : Transform
    {
        public Vector2 anchorMin { get; set; }

        public Vector2 anchorMax { get; set; }

        public Vector2 pivot { get; set; }
    }
}
