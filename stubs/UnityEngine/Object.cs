// Stand-in for the Unity engine: the object model (objects, game objects, components, the transform
// tree) with Unity's lifecycle messages, deferred destruction and "destroyed equals null".
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        private static readonly List<Object> Doomed = new List<Object>();
        private string _name;

        internal bool Destroyed { get; private set; }

        public string name
        {
            get => this is Component c ? c.gameObject.name : _name;
            set { if (this is Component c) c.gameObject.name = value; else _name = value; }
        }

        /// <summary>
        /// Returns the bare name. Unity's Object.ToString appends the type in brackets, as in "Cube
        /// (UnityEngine.GameObject)".
        /// </summary>
        public override string ToString() => name;

        public static bool operator ==(Object a, Object b)
        {
            bool an = (object)a == null || a.Destroyed, bn = (object)b == null || b.Destroyed;
            return an || bn ? an && bn : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        public static implicit operator bool(Object o) => o != null;

        /// Marks the object for destruction at the end of the frame, as Unity does.
        public static void Destroy(Object obj)
        {
            if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (obj != null) Doomed.Add(obj);
        }

        /// <summary>
        /// Empty body, since this stub has no scenes. Unity moves the root object into a scene that
        /// is kept across scene loads.
        /// </summary>
        public static void DontDestroyOnLoad(Object target) { }

        /// Runs the destructions requested during the frame (and any they request in turn).
        internal static void FlushDestroys()
        {
            while (Doomed.Count > 0)
            {
                var batch = Doomed.ToArray();
                Doomed.Clear();
                foreach (var o in batch) o.DestroyNow();
            }
            GameObject.Live.RemoveAll(g => g.Destroyed);
            MonoBehaviour.Live.RemoveAll(b => b.Destroyed);
        }

        internal virtual void DestroyNow() => Destroyed = true;

        /// <summary>
        /// A null original throws NullReferenceException here. Unity throws ArgumentException
        /// saying the object to instantiate is null.
        /// </summary>
        public static T Instantiate<T>(T original) where T : Object => (T)original.Clone(null);

        public static T Instantiate<T>(T original, Transform parent, bool worldPositionStays) where T : Object =>
            (T)original.Clone(parent, worldPositionStays);

        internal virtual Object Clone(Transform parent, bool worldPositionStays = true)
        {
            var copy = (Object)MemberwiseClone();
            copy.Destroyed = false;
            copy._name = _name + "(Clone)";
            return copy;
        }

        public static T FindAnyObjectByType<T>() where T : Object => FindFirstObjectByType<T>();

        public static T FindFirstObjectByType<T>() where T : Object
        {
            var all = FindObjectsByType<T>(FindObjectsSortMode.None);
            return all.Length > 0 ? all[0] : null;
        }

        /// Components of type T on live, active game objects.
        public static T[] FindObjectsByType<T>(FindObjectsSortMode sortMode) where T : Object
        {
            var found = new List<T>();
            foreach (var g in GameObject.Live)
                if (!g.Destroyed && g.activeInHierarchy)
                    foreach (var c in g.Components)
                        if (c is T t && !c.Destroyed) found.Add(t);
            return found.ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal static readonly List<GameObject> Live = new List<GameObject>();
        internal readonly List<Component> Components = new List<Component>();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform { gameObject = this };
            Components.Add(transform);
            Live.Add(this);
        }

        public GameObject(string name, params Type[] components) : this(name)
        {
            foreach (var t in components) AddComponent(t);
        }

        public Transform transform { get; }
        public string tag { get; set; } = "Untagged";

        internal bool activeInHierarchy =>
            _active && !Destroyed && (transform.parent == null || transform.parent.gameObject.activeInHierarchy);

        public void SetActive(bool v)
        {
            if (_active == v) return;
            _active = v;
            RefreshTree();
        }

        /// Re-evaluates Awake/OnEnable/OnDisable after an activation or parent change.
        internal void RefreshTree()
        {
            foreach (var c in Components.ToArray()) c.Refresh();
            foreach (Transform child in transform) child.gameObject.RefreshTree();
        }

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        internal Component AddComponent(Type type)
        {
            var c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            Components.Add(c);
            if (c is MonoBehaviour b) MonoBehaviour.Live.Add(b);
            c.Refresh();
            return c;
        }

        public T GetComponent<T>()
        {
            foreach (var c in Components) if (c is T t && !c.Destroyed) return t;
            return default;
        }

        public T GetComponentInChildren<T>()
        {
            var all = GetComponentsInChildren<T>();
            return all.Length > 0 ? all[0] : default;
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            var found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            foreach (var c in Components) if (c is T t && !c.Destroyed) found.Add(t);
            foreach (Transform child in transform) child.gameObject.Collect(found, includeInactive);
        }

        public static GameObject CreatePrimitive(PrimitiveType t)
        {
            var go = new GameObject(t.ToString());
            go.AddComponent<MeshFilter>().sharedMesh = Mesh.Primitive(t);
            go.AddComponent<MeshRenderer>();
            return go;
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            foreach (Transform child in transform) child.gameObject.DestroyNow();
            var all = Components.ToArray();
            for (var i = all.Length - 1; i >= 0; i--) all[i].DestroyNow();
            transform.Reparent(null);
            base.DestroyNow();
        }

        internal override Object Clone(Transform parent, bool worldPositionStays = true)
        {
            var copy = new GameObject(name + "(Clone)") { tag = tag, _active = _active };
            copy.transform.CopyLocal(transform);
            if (parent != null) copy.transform.SetParent(parent, worldPositionStays);
            foreach (var c in Components)
            {
                if (c is Transform || c.Destroyed) continue;
                var cc = (Component)c.CloneComponent();
                cc.gameObject = copy;
                copy.Components.Add(cc);
                if (cc is MonoBehaviour b) b.Revive();
            }
            foreach (Transform child in transform)
                ((GameObject)child.gameObject.Clone(copy.transform, false)).name = child.gameObject.name;
            copy.RefreshTree();
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T[] GetComponentsInChildren<T>() => gameObject.GetComponentsInChildren<T>();

        internal virtual void Refresh() { }

        internal virtual Object CloneComponent() => base.Clone(null);

        internal override Object Clone(Transform parent, bool worldPositionStays = true)
        {
            var go = (GameObject)gameObject.Clone(parent, worldPositionStays);
            return go.Components[gameObject.Components.IndexOf(this)];
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            base.DestroyNow();
            gameObject.Components.Remove(this);
        }
    }

    public class Behaviour : Component
    {
        private bool _enabled = true;

        public bool enabled
        {
            get => _enabled;
            set
            {
                if (_enabled == value) return;
                _enabled = value;
                Refresh();
            }
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal static readonly List<MonoBehaviour> Live = new List<MonoBehaviour>();
        private static readonly Dictionary<(Type, string), MethodInfo> Messages = new Dictionary<(Type, string), MethodInfo>();
        private bool _awoken;
        internal bool Started, Running;

        internal override void Refresh()
        {
            var active = !Destroyed && gameObject.activeInHierarchy;
            if (active && !_awoken)
            {
                _awoken = true;
                Send("Awake");
                active = !Destroyed && gameObject.activeInHierarchy;
            }
            var run = active && enabled;
            if (run == Running) return;
            Running = run;
            Send(run ? "OnEnable" : "OnDisable");
        }

        /// A fresh copy made by Instantiate: not yet awake, and listed for the frame loop.
        internal void Revive()
        {
            _awoken = Started = Running = false;
            Live.Add(this);
        }

        internal override void DestroyNow()
        {
            if (Destroyed) return;
            if (Running) { Running = false; Send("OnDisable"); }
            if (_awoken) Send("OnDestroy");
            base.DestroyNow();
        }

        /// Calls a parameterless instance message (Awake, Update...) declared by the game class, if any.
        /// An exception is logged and the frame goes on, as in Unity.
        internal void Send(string message)
        {
            var type = GetType();
            if (!Messages.TryGetValue((type, message), out var method))
            {
                for (var t = type; method == null && t != typeof(MonoBehaviour); t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                Messages[(type, message)] = method;
            }
            if (method == null) return;
            try
            {
                method.Invoke(this, null);
            }
            catch (TargetInvocationException e)
            {
                Debug.LogException(e.InnerException ?? e);
            }
        }
    }

    public class ScriptableObject : Object
    {
        /// <summary>
        /// Only constructs the object. Unity's CreateInstance also calls Awake and OnEnable on the
        /// new ScriptableObject, and this stub never sends either.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject => (T)Activator.CreateInstance(typeof(T), true);
    }

    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;
        private Vector3 _position, _scale = Vector3.one;
        private Quaternion _rotation = Quaternion.identity;

        internal Transform() { }

        public Transform parent => _parent;
        public int childCount => _children.Count;
        public Transform GetChild(int i) => _children[i];

        /// Enumerates a snapshot, so children may be reparented or destroyed meanwhile.
        public IEnumerator GetEnumerator() => _children.ToArray().GetEnumerator();

        public Vector3 localPosition { get => _position; set => _position = value; }
        public Quaternion localRotation { get => _rotation; set => _rotation = value; }
        public Vector3 localScale { get => _scale; set => _scale = value; }

        public Vector3 position
        {
            get => _parent == null ? _position : _parent.TransformPoint(_position);
            set => _position = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => _parent == null ? _rotation : _parent.rotation * _rotation;
            set => _rotation = _parent == null ? value : Quaternion.Inverse(_parent.rotation) * value;
        }

        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                var local = Matrix4x4.TRS(_position, _rotation, _scale);
                return _parent == null ? local : _parent.localToWorldMatrix * local;
            }
        }

        internal Vector3 lossyScale => _parent == null ? _scale : Vector3.Scale(_parent.lossyScale, _scale);

        internal Vector3 TransformPoint(Vector3 p)
        {
            var q = _position + _rotation * Vector3.Scale(_scale, p);
            return _parent == null ? q : _parent.TransformPoint(q);
        }

        public Vector3 InverseTransformPoint(Vector3 p)
        {
            var q = Quaternion.Inverse(_rotation) * ((_parent == null ? p : _parent.InverseTransformPoint(p)) - _position);
            return new Vector3(Divide(q.x, _scale.x), Divide(q.y, _scale.y), Divide(q.z, _scale.z));
        }

        public Vector3 InverseTransformDirection(Vector3 d) => Quaternion.Inverse(rotation) * d;

        private static float Divide(float a, float b) => b != 0f ? a / b : a;

        public void SetParent(Transform p, bool worldPositionStays = true)
        {
            for (var t = p; t != null; t = t._parent)
                if (t == this) return; // a transform can't go under its own descendant
            if (worldPositionStays)
            {
                Vector3 pos = position, scale = lossyScale;
                var rot = rotation;
                Reparent(p);
                position = pos;
                rotation = rot;
                var ps = p == null ? Vector3.one : p.lossyScale;
                _scale = new Vector3(Divide(scale.x, ps.x), Divide(scale.y, ps.y), Divide(scale.z, ps.z));
            }
            else
                Reparent(p);
            gameObject.RefreshTree();
        }

        internal void Reparent(Transform p)
        {
            _parent?._children.Remove(this);
            _parent = p;
            p?._children.Add(this);
        }

        internal void CopyLocal(Transform t)
        {
            _position = t._position;
            _rotation = t._rotation;
            _scale = t._scale;
        }
    }
}
