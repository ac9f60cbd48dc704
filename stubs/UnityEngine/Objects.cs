// Stand-in for Unity's object model, written for the skate game: the fake-null Object,
// GameObject with its components, Component, Behaviour, MonoBehaviour, the Transform hierarchy
// (local and world values), Instantiate as a deep copy, Destroy at the end of the frame,
// DontDestroyOnLoad, the Find calls, ScriptableObject and the script attributes.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public enum FindObjectsSortMode { None, InstanceID }
    public enum Space { World, Self }
    public enum PrimitiveType { Sphere, Capsule, Cylinder, Cube, Plane, Quad }

    public class Object
    {
        static int _nextId;
        readonly int _id = ++_nextId;
        internal bool _destroyed;
        string _name = "";

        public virtual string name { get => _name; set => _name = value ?? ""; }

        static bool IsNull(Object o) => o is null || o._destroyed;
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => !IsNull(o);
        public override bool Equals(object o) => o is Object other ? this == other : o is null && IsNull(this);
        public override int GetHashCode() => _id;
        /// <summary>
        /// Unity returns the name followed by the type in parentheses; this stub returns the name
        /// alone.
        /// </summary>
        public override string ToString() => name;

        /// <summary>Removed at the end of the frame, as Unity does.</summary>
        public static void Destroy(Object o) { if (!IsNull(o)) Engine.QueueDestroy(o); }
        public static void DestroyImmediate(Object o) { if (!IsNull(o)) Engine.DestroyNow(o); }
        public static void DontDestroyOnLoad(Object o)
        {
            var go = o as GameObject ?? (o as Component)?.gameObject;
            // This stub marks the root of whatever object it is given, while Unity only keeps
            // objects that are roots themselves and, for a child, warns and does nothing.
            if (go != null) go.transform.root.gameObject._keep = true;
        }

        public static T FindFirstObjectByType<T>() where T : Object => FindObjectsByType<T>(FindObjectsSortMode.InstanceID).FirstOrDefault();
        public static T[] FindObjectsByType<T>(FindObjectsSortMode mode) where T : Object
        {
            // The sort mode is ignored here, so results come in Engine.Objects order (each object,
            // then its components) even for InstanceID, which in Unity sorts by instance ID.
            var list = new List<T>();
            foreach (var go in Engine.Objects)
            {
                if (go._destroyed || !go.activeInHierarchy) continue;
                if (go is T g) list.Add(g);
                foreach (var c in go._components)
                    if (c is T t && !c._destroyed && (!(c is Behaviour b) || b.enabled)) list.Add(t);
            }
            return list.ToArray();
        }

        public static T Instantiate<T>(T original) where T : Object => (T)Engine.Clone(original, null);
        public static T Instantiate<T>(T original, Transform parent) where T : Object => (T)Engine.Clone(original, parent);

        internal Object ShallowCopy() => (Object)MemberwiseClone();
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> _components = new List<Component>();
        internal bool _activeSelf = true;
        internal bool _keep;
        public Transform transform { get; private set; }
        public int layer { get; set; }

        public GameObject(string name) : this(name, true) { }
        internal GameObject(string name, bool register)
        {
            this.name = name;
            transform = new Transform();
            transform._gameObject = this;
            _components.Add(transform);
            if (register) Engine.Register(this);
        }
        internal void SetTransform(Transform t) { transform = t; }

        public bool activeInHierarchy => !_destroyed && _activeSelf && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);
        public GameObject gameObject => this;

        public void SetActive(bool value)
        {
            if (_activeSelf == value) return;
            bool was = activeInHierarchy;
            _activeSelf = value;
            bool now = activeInHierarchy;
            if (was != now) Engine.ActivationChanged(this, now);
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));
        public Component AddComponent(Type type)
        {
            // RequireComponent: whatever the new component needs is added first.
            foreach (RequireComponent rc in type.GetCustomAttributes(typeof(RequireComponent), true))
                foreach (var need in new[] { rc.m_Type0, rc.m_Type1, rc.m_Type2 })
                    if (need != null && GetComponent(need) == null) AddComponent(need);
            var c = (Component)Activator.CreateInstance(type, true);
            c._gameObject = this;
            _components.Add(c);
            Engine.Attached(c);
            return c;
        }

        public T GetComponent<T>() => (T)(object)GetComponent(typeof(T));
        public Component GetComponent(Type type)
        {
            foreach (var c in _components)
                if (!c._destroyed && type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>() => _components.Where(c => !c._destroyed).OfType<T>().ToArray();
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);


        /// <summary>A primitive: its mesh, a renderer and the matching collider.</summary>
        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(type);
            go.AddComponent<MeshRenderer>();
            switch (type)
            {
                case PrimitiveType.Sphere: go.AddComponent<SphereCollider>(); break;
                case PrimitiveType.Capsule: case PrimitiveType.Cylinder: go.AddComponent<CapsuleCollider>(); break;
                // Plane and Quad get a flat BoxCollider in this stub (10 by 10 or 1 by 1, zero
                // height), while Unity gives those two primitives a MeshCollider.
                case PrimitiveType.Plane: case PrimitiveType.Quad: go.AddComponent<BoxCollider>().size = new Vector3(type == PrimitiveType.Plane ? 10f : 1f, 0f, type == PrimitiveType.Plane ? 10f : 1f); break;
                default: go.AddComponent<BoxCollider>(); break;
            }
            return go;
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;
        public GameObject gameObject => _gameObject;
        public Transform transform => _gameObject?.transform;
        public override string name { get => _gameObject != null ? _gameObject.name : base.name; set { if (_gameObject != null) _gameObject.name = value; } }
        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public Component GetComponent(Type t) => gameObject.GetComponent(t);
        public T GetComponentInChildren<T>(bool includeInactive = false) => transform.GetComponentInChildren<T>(includeInactive);
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => transform.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>(bool includeInactive = false) => transform.GetComponentInParent<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        bool _enabled = true;
        public bool isActiveAndEnabled => _enabled && gameObject != null && gameObject.activeInHierarchy && !_destroyed;
        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Engine.EnabledChanged(this);
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        // Lifecycle state kept by the player loop.
        internal bool _awoken, _started, _onEnabled;

    }

    public class ScriptableObject : Object
    {
        public static T CreateInstance<T>() where T : ScriptableObject
        {
            var so = (T)Activator.CreateInstance(typeof(T), true);
            so.name = typeof(T).Name;
            Engine.CallMessage(so, "Awake");
            Engine.CallMessage(so, "OnEnable");
            return so;
        }
    }

    public class Transform : Component
    {
        Vector3 _localPosition;
        Quaternion _localRotation = Quaternion.identity;
        Vector3 _localScale = Vector3.one;
        Transform _parent;
        internal readonly List<Transform> _children = new List<Transform>();

        public Transform parent => _parent;
        public Transform root => _parent == null ? this : _parent.root;
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == _parent) return;
            Vector3 pos = position; Quaternion rot = rotation; Vector3 scale = lossyScale;
            bool wasActive = gameObject.activeInHierarchy;
            _parent?._children.Remove(this);
            _parent = p;
            _parent?._children.Add(this);
            if (worldPositionStays)
            {
                position = pos; rotation = rot;
                Vector3 ps = _parent != null ? _parent.lossyScale : Vector3.one;
                _localScale = new Vector3(Div(scale.x, ps.x), Div(scale.y, ps.y), Div(scale.z, ps.z));
            }
            bool nowActive = gameObject.activeInHierarchy;
            if (wasActive != nowActive) Engine.ActivationChanged(gameObject, nowActive);
        }
        static float Div(float a, float b) => b != 0f ? a / b : a;

        public Transform Find(string n)
        {
            // A path such as "a/b" walks down one name at a time.
            Transform cur = this;
            foreach (var part in n.Split('/'))
            {
                cur = cur._children.FirstOrDefault(c => c.name == part);
                if (cur == null) return null;
            }
            return cur;
        }

        public Vector3 localPosition { get => _localPosition; set => _localPosition = value; }
        public Quaternion localRotation { get => _localRotation; set => _localRotation = value.normalized; }
        public Vector3 localScale { get => _localScale; set => _localScale = value; }

        public Matrix4x4 localToWorldMatrix =>
            (_parent != null ? _parent.localToWorldMatrix : Matrix4x4.identity) * Matrix4x4.TRS(_localPosition, _localRotation, _localScale);
        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => _parent == null ? _localPosition : _parent.TransformPoint(_localPosition);
            set => _localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }
        public Quaternion rotation
        {
            get => _parent == null ? _localRotation : _parent.rotation * _localRotation;
            set => _localRotation = (_parent == null ? value : Quaternion.Inverse(_parent.rotation) * value).normalized;
        }
        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 lossyScale => _parent == null ? _localScale : Vector3.Scale(_parent.lossyScale, _localScale);

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public void SetPositionAndRotation(Vector3 p, Quaternion r) { position = p; rotation = r; }
        public void SetLocalPositionAndRotation(Vector3 p, Quaternion r) { localPosition = p; localRotation = r; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);
        public void Rotate(Vector3 axis, float angle, Space space)
        {
            var q = Quaternion.AngleAxis(angle, axis);
            if (space == Space.Self) localRotation = localRotation * q;
            else rotation = q * rotation;
        }

        public new T GetComponentInChildren<T>(bool includeInactive)
        {
            foreach (var t in SelfAndBelow(includeInactive))
            {
                var c = t.gameObject.GetComponent(typeof(T));
                if (c != null && Usable(c, includeInactive)) return (T)(object)c;
            }
            return default;
        }
        public new T[] GetComponentsInChildren<T>(bool includeInactive) =>
            SelfAndBelow(includeInactive).SelectMany(t => t.gameObject._components)
                .Where(c => !c._destroyed && Usable(c, includeInactive)).OfType<T>().ToArray();
        public new T GetComponentInParent<T>(bool includeInactive)
        {
            for (var t = this; t != null; t = t._parent)
            {
                if (!includeInactive && !t.gameObject.activeInHierarchy) continue;
                var c = t.gameObject.GetComponent(typeof(T));
                if (c != null) return (T)(object)c;
            }
            return default;
        }
        static bool Usable(Component c, bool includeInactive) => includeInactive || c.gameObject.activeInHierarchy;

        IEnumerable<Transform> SelfAndBelow(bool includeInactive)
        {
            if (!includeInactive && !gameObject.activeInHierarchy) yield break;
            yield return this;
            foreach (var c in _children.ToList())
                foreach (var t in c.SelfAndBelow(includeInactive)) yield return t;
        }
    }

    // ---- script attributes ------------------------------------------------

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public Type m_Type0, m_Type1, m_Type2;
        public RequireComponent(Type t) { m_Type0 = t; }
        public RequireComponent(Type t, Type t1) { m_Type0 = t; m_Type1 = t1; }
        public RequireComponent(Type t, Type t1, Type t2) { m_Type0 = t; m_Type1 = t1; m_Type2 = t2; }
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public int order { get; }
        public DefaultExecutionOrder(int order) { this.order = order; }
    }

    public enum RuntimeInitializeLoadType { AfterSceneLoad, BeforeSceneLoad, AfterAssembliesLoaded, BeforeSplashScreen, SubsystemRegistration }

    [AttributeUsage(AttributeTargets.Method)]
    public sealed class RuntimeInitializeOnLoadMethodAttribute : Attribute
    {
        public RuntimeInitializeLoadType loadType { get; }
        public RuntimeInitializeOnLoadMethodAttribute() { loadType = RuntimeInitializeLoadType.AfterSceneLoad; }
        public RuntimeInitializeOnLoadMethodAttribute(RuntimeInitializeLoadType t) { loadType = t; }
    }

    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    /// <summary>
    /// The bounds are dropped in this stub, while Unity's RangeAttribute keeps them in its min and
    /// max fields. Tooltip, Header and Min also drop their text or value here, which Unity keeps.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class MinAttribute : Attribute { public MinAttribute(float min) { } }
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
        public int order { get; set; }
    }
}
