// Stand-in for the engine's scene objects: Object, Component, Behaviour, MonoBehaviour, GameObject, Transform,
// RectTransform, ScriptableObject, and the attributes and enums the scripts use.
// Engine bookkeeping fields are [NonSerialized] so that Instantiate does not copy them.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum HideFlags { None = 0, HideInHierarchy = 1, HideInInspector = 2, DontSaveInEditor = 4, NotEditable = 8, DontSaveInBuild = 16, DontUnloadUnusedAsset = 32, DontSave = 52, HideAndDontSave = 61 }
    public enum Space { World = 0, Self = 1 }
    public enum PrimitiveType { Sphere = 0, Capsule = 1, Cylinder = 2, Cube = 3, Plane = 4, Quad = 5 }

    public partial class Object
    {
        [NonSerialized] static int s_NextId;
        [NonSerialized] int m_InstanceID = --s_NextId;
        [NonSerialized] internal bool m_Destroyed;
        [NonSerialized] string m_Name = "";

        public virtual string name { get { return m_Name; } set { m_Name = value ?? ""; } }
        public HideFlags hideFlags { get; set; }
        public int GetInstanceID() { return m_InstanceID; }

        static bool IsNull(Object o) { return ReferenceEquals(o, null) || o.m_Destroyed; }
        public static bool operator ==(Object a, Object b)
        {
            bool an = IsNull(a), bn = IsNull(b);
            if (an || bn) return an && bn;
            return ReferenceEquals(a, b);
        }
        public static bool operator !=(Object a, Object b) { return !(a == b); }
        public static implicit operator bool(Object o) { return !IsNull(o); }
        public override bool Equals(object o) { return o is Object ? this == (Object)o : (o == null && IsNull(this)); }
        public override int GetHashCode() { return m_InstanceID; }
        public override string ToString() { return name + " (" + GetType().FullName + ")"; }

        /// <summary>Destroys at once: callbacks run, the object leaves its parent and compares equal to null.</summary>
        public static void Destroy(Object obj) { DestroyImmediate(obj); }

        /// <summary>
        /// Destroy forwards here, so the object is gone at once. Unity's Destroy waits until after
        /// the current frame's update loop, so code later in that frame could still use the object
        /// there.
        /// </summary>
        public static void DestroyImmediate(Object obj)
        {
            if (IsNull(obj)) return;
            if (obj is GameObject) ((GameObject)obj).DestroyTree();
            else if (obj is Transform) Debug.LogError("Destroying the transform component is not allowed.");
            else if (obj is Component) ((Component)obj).DestroyComponent();
            else obj.m_Destroyed = true;
        }

        public static T Instantiate<T>(T original) where T : Object { return (T)Clone(original, null); }
        public static T Instantiate<T>(T original, Transform parent) where T : Object { return (T)Clone(original, parent); }

        static Object Clone(Object original, Transform parent)
        {
            if (IsNull(original)) throw new ArgumentException("The Object you want to instantiate is null.");
            GameObject go = original as GameObject ?? (original is Component ? ((Component)original).gameObject : null);
            if (go == null)
            {
                Object copy = original.CloneAsset();
                copy.name = original.name + "(Clone)";
                return copy;
            }
            var map = new Dictionary<object, object>(ReferenceEqualityComparer.Instance);
            GameObject clone = SceneCloner.Clone(go, parent, map);
            return original is GameObject ? clone : (Object)map[original];
        }

        /// <summary>Copy of a non-scene object (mesh, material, ...) for Instantiate.</summary>
        internal virtual Object CloneAsset()
        {
            // MemberwiseClone is a shallow copy, so array and list fields stay shared between the
            // original and the copy. Unity's Instantiate gives the copy its own serialized data.
            Object o = (Object)MemberwiseClone();
            o.m_InstanceID = --s_NextId;
            return o;
        }

        public static T FindObjectOfType<T>() where T : Object
        {
            foreach (GameObject go in GameObject.AllInOrder())
            {
                if (!go.activeInHierarchy) continue;
                if (go is T) return (T)(Object)go;
                foreach (Component c in go.m_Components) if (c is T) return (T)(Object)c;
            }
            return null;
        }
    }

    public partial class Component : Object
    {
        [NonSerialized] internal GameObject m_GameObject;

        public GameObject gameObject { get { return m_GameObject; } }
        public Transform transform { get { return m_GameObject == null ? null : m_GameObject.transform; } }
        public override string name { get { return m_GameObject.name; } set { m_GameObject.name = value; } }

        public T GetComponent<T>() { return m_GameObject.GetComponent<T>(); }
        public Component GetComponent(Type type) { return m_GameObject.GetComponent(type); }
        public T GetComponentInChildren<T>() { return m_GameObject.GetComponentInChildren<T>(); }
        public T GetComponentInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentInChildren<T>(includeInactive); }
        public T[] GetComponentsInChildren<T>() { return m_GameObject.GetComponentsInChildren<T>(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive) { return m_GameObject.GetComponentsInChildren<T>(includeInactive); }

        internal void DestroyComponent()
        {
            if (this is Behaviour) Player.OnDestroying((Behaviour)this);
            m_GameObject.m_Components.Remove(this);
            m_Destroyed = true;
        }
    }

    public partial class Behaviour : Component
    {
        bool m_Enabled = true;
        // Player loop state
        [NonSerialized] internal bool m_Awoken, m_EnableCalled, m_Started;

        public bool enabled
        {
            get { return m_Enabled; }
            set
            {
                if (m_Enabled == value) return;
                m_Enabled = value;
                if (!m_Destroyed) Player.Refresh(this);
            }
        }
    }

    public partial class MonoBehaviour : Behaviour
    {
        public Coroutine StartCoroutine(IEnumerator routine) { return Player.StartCoroutine(this, routine); }
        public Coroutine StartCoroutine(string methodName) { return Player.StartCoroutine(this, methodName); }
        public void StopCoroutine(Coroutine routine) { Player.StopCoroutine(routine); }
        public void StopCoroutine(IEnumerator routine) { Player.StopCoroutine(this, routine); }
        public void StopAllCoroutines() { Player.StopAllCoroutines(this); }
    }

    public partial class ScriptableObject : Object
    {
        /// <summary>
        /// Only the constructor runs. Unity's CreateInstance also calls the new object's Awake and
        /// OnEnable.
        /// </summary>
        public static T CreateInstance<T>() where T : ScriptableObject { return (T)Activator.CreateInstance(typeof(T), true); }
    }

    public sealed partial class GameObject : Object
    {
        // Every live object, in creation order; the roots among them are in scene order.
        [NonSerialized] internal static readonly List<GameObject> s_All = new List<GameObject>();

        [NonSerialized] internal readonly List<Component> m_Components = new List<Component>();
        [NonSerialized] internal Transform m_Transform;
        [NonSerialized] bool m_ActiveSelf = true;

        public GameObject() : this("New Game Object") { }
        public GameObject(string name) : this(name, null) { }
        public GameObject(string name, params Type[] components)
        {
            this.name = name;
            bool rect = components != null && Array.IndexOf(components, typeof(RectTransform)) >= 0;
            m_Transform = rect ? new RectTransform() : new Transform();
            m_Transform.m_GameObject = this;
            m_Components.Add(m_Transform);
            s_All.Add(this);
            if (components != null)
                foreach (Type t in components) if (!typeof(Transform).IsAssignableFrom(t)) AddComponent(t);
        }

        public Transform transform { get { return m_Transform; } }
        public GameObject gameObject { get { return this; } }

        public bool activeSelf { get { return m_ActiveSelf; } }
        public bool activeInHierarchy
        {
            get
            {
                for (Transform t = m_Transform; t != null; t = t.m_Parent)
                    if (!t.m_GameObject.m_ActiveSelf) return false;
                return !m_Destroyed;
            }
        }

        public void SetActive(bool value)
        {
            if (m_ActiveSelf == value) return;
            m_ActiveSelf = value;
            Player.Refresh(this);
        }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        public Component AddComponent(Type type)
        {
            if (type == typeof(RectTransform) || type.IsSubclassOf(typeof(RectTransform)))
            {
                if (!(m_Transform is RectTransform)) ReplaceTransform((Transform)Activator.CreateInstance(type, true));
                return m_Transform;
            }
            foreach (object a in type.GetCustomAttributes(typeof(RequireComponent), true))
            {
                Type need = ((RequireComponent)a).m_Type0;
                if (need != null && GetComponent(need) == null) AddComponent(need);
            }
            var c = (Component)Activator.CreateInstance(type, true);
            c.m_GameObject = this;
            m_Components.Add(c);
            if (c is Behaviour) Player.Added((Behaviour)c);
            return c;
        }

        internal void ReplaceTransform(Transform t)
        {
            Transform old = m_Transform;
            t.m_GameObject = this;
            t.CopyFrom(old);
            m_Components[m_Components.IndexOf(old)] = t;
            m_Transform = t;
            old.m_Destroyed = true;
        }

        public T GetComponent<T>()
        {
            foreach (Component c in m_Components) if (c is T) return (T)(object)c;
            return default(T);
        }
        public Component GetComponent(Type type)
        {
            foreach (Component c in m_Components) if (type.IsInstanceOfType(c)) return c;
            return null;
        }
        public T[] GetComponents<T>()
        {
            var list = new List<T>();
            foreach (Component c in m_Components) if (c is T) list.Add((T)(object)c);
            return list.ToArray();
        }

        public T GetComponentInChildren<T>() { return GetComponentInChildren<T>(false); }
        public T GetComponentInChildren<T>(bool includeInactive)
        {
            T[] all = GetComponentsInChildren<T>(includeInactive);
            return all.Length > 0 ? all[0] : default(T);
        }
        public T[] GetComponentsInChildren<T>() { return GetComponentsInChildren<T>(false); }

        /// <summary>Self first, then depth first in sibling order; inactive objects skipped unless asked.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            var list = new List<T>();
            Collect(this, includeInactive, list);
            return list.ToArray();
        }

        static void Collect<T>(GameObject go, bool includeInactive, List<T> list)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            foreach (Component c in go.m_Components) if (c is T) list.Add((T)(object)c);
            foreach (Transform child in go.m_Transform.m_Children) Collect(child.m_GameObject, includeInactive, list);
        }

        /// <summary>First active object with this name, searching the scene roots in order, depth first.</summary>
        public static GameObject Find(string name)
        {
            // The name is matched whole. Unity's GameObject.Find also reads a name containing '/'
            // as a path down the hierarchy. Here such a name only matches an object literally
            // named that way.
            foreach (GameObject go in AllInOrder())
                if (go.name == name && go.activeInHierarchy) return go;
            return null;
        }

        /// <summary>Every live object: the roots in scene order, each followed by its children depth first.</summary>
        internal static List<GameObject> AllInOrder()
        {
            var list = new List<GameObject>();
            foreach (GameObject root in Roots()) AddTree(root, list);
            return list;
        }

        internal static List<GameObject> Roots()
        {
            var roots = new List<GameObject>();
            foreach (GameObject go in s_All) if (go.m_Transform != null && go.m_Transform.m_Parent == null) roots.Add(go);
            return roots;
        }

        static void AddTree(GameObject go, List<GameObject> list)
        {
            list.Add(go);
            foreach (Transform child in go.m_Transform.m_Children) AddTree(child.m_GameObject, list);
        }

        public static GameObject CreatePrimitive(PrimitiveType type)
        {
            var go = new GameObject(type.ToString());
            Mesh mesh = Primitives.Build(type);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard"));
            // Every shape except the cube gets a MeshCollider on its mesh. Unity gives the sphere
            // a SphereCollider and the capsule and cylinder a CapsuleCollider.
            if (type == PrimitiveType.Cube) go.AddComponent<BoxCollider>();
            else go.AddComponent<MeshCollider>().sharedMesh = mesh;
            return go;
        }

        internal void DestroyTree()
        {
            Transform t = m_Transform;
            for (int i = t.m_Children.Count - 1; i >= 0; i--) t.m_Children[i].m_GameObject.DestroyTree();
            foreach (Component c in m_Components.ToArray())
                if (c is Behaviour) Player.OnDestroying((Behaviour)c);
            t.DetachFromParent();
            foreach (Component c in m_Components) c.m_Destroyed = true;
            m_Components.Clear();
            m_Destroyed = true;
            s_All.Remove(this);
        }
    }

    public partial class Transform : Component
    {
        Vector3 m_LocalPosition;
        Quaternion m_LocalRotation = Quaternion.identity;
        Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();

        internal void CopyFrom(Transform o)
        {
            m_LocalPosition = o.m_LocalPosition; m_LocalRotation = o.m_LocalRotation; m_LocalScale = o.m_LocalScale;
            m_Parent = o.m_Parent;
            if (m_Parent != null) m_Parent.m_Children[m_Parent.m_Children.IndexOf(o)] = this;
            m_Children.AddRange(o.m_Children);
            foreach (Transform c in m_Children) c.m_Parent = this;
        }

        public Vector3 localPosition { get { return m_LocalPosition; } set { m_LocalPosition = value; } }
        public Quaternion localRotation { get { return m_LocalRotation; } set { m_LocalRotation = value.normalized; } }
        public Vector3 localScale { get { return m_LocalScale; } set { m_LocalScale = value; } }

        public Vector3 position
        {
            get { return m_Parent == null ? m_LocalPosition : m_Parent.localToWorldMatrix.MultiplyPoint3x4(m_LocalPosition); }
            set { m_LocalPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value); }
        }

        public Quaternion rotation
        {
            get { return m_Parent == null ? m_LocalRotation : (m_Parent.rotation * m_LocalRotation).normalized; }
            set { localRotation = m_Parent == null ? value : Quaternion.Inverse(m_Parent.rotation) * value; }
        }

        public Vector3 eulerAngles { get { return rotation.eulerAngles; } set { rotation = Quaternion.Euler(value); } }

        /// <summary>World scale: the scale left in the world matrix once the world rotation is taken out.</summary>
        public Vector3 lossyScale
        {
            get
            {
                Matrix4x4 s = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(rotation), Vector3.one) * localToWorldMatrix;
                return new Vector3(s.m00, s.m11, s.m22);
            }
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
                return m_Parent == null ? local : m_Parent.localToWorldMatrix * local;
            }
        }
        public Matrix4x4 worldToLocalMatrix { get { return localToWorldMatrix.inverse; } }

        public Vector3 TransformPoint(Vector3 p) { return localToWorldMatrix.MultiplyPoint3x4(p); }
        public Vector3 TransformDirection(Vector3 d) { return rotation * d; }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * Quaternion.AngleAxis(angle, axis);
            else rotation = Quaternion.AngleAxis(angle, axis) * rotation;
        }
        public void Rotate(Vector3 eulers, Space relativeTo)
        {
            Quaternion e = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * e;
            else rotation = e * rotation;
        }

        public Transform parent { get { return m_Parent; } set { SetParent(value, true); } }
        public int childCount { get { return m_Children.Count; } }
        public Transform GetChild(int index) { return m_Children[index]; }

        /// <summary>Direct child by name.</summary>
        public Transform Find(string n)
        {
            // Unity's Transform.Find also takes a path such as "a/b" down through grandchildren.
            // Here only the names of direct children are compared, so such a path finds nothing
            // unless a child bears that exact name.
            foreach (Transform c in m_Children) if (c.name == n) return c;
            return null;
        }

        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == this || (p != null && p.IsChildOf(this))) return;
            Vector3 pos = position;
            Quaternion rot = rotation;
            Matrix4x4 world = localToWorldMatrix;
            DetachFromParent();
            m_Parent = p;
            if (p != null) p.m_Children.Add(this);
            else { GameObject.s_All.Remove(m_GameObject); GameObject.s_All.Add(m_GameObject); }
            if (worldPositionStays && p != null)
            {
                localRotation = Quaternion.Inverse(p.rotation) * rot;
                m_LocalPosition = p.worldToLocalMatrix.MultiplyPoint3x4(pos);
                // scale left over once the parent's matrix and the local rotation are taken out
                Matrix4x4 s = Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(m_LocalRotation), Vector3.one) * p.worldToLocalMatrix * world;
                m_LocalScale = new Vector3(s.m00, s.m11, s.m22);
            }
            else if (worldPositionStays)
            {
                m_LocalPosition = pos;
                m_LocalRotation = rot;
                m_LocalScale = new Vector3(
                    new Vector3(world.m00, world.m10, world.m20).magnitude,
                    new Vector3(world.m01, world.m11, world.m21).magnitude,
                    new Vector3(world.m02, world.m12, world.m22).magnitude);
            }
            Player.Refresh(m_GameObject);
        }

        internal void DetachFromParent()
        {
            if (m_Parent != null) m_Parent.m_Children.Remove(this);
            m_Parent = null;
        }

        public bool IsChildOf(Transform p)
        {
            for (Transform t = this; t != null; t = t.m_Parent) if (t == p) return true;
            return false;
        }

        public void SetSiblingIndex(int index)
        {
            // Root objects stay where they are. Unity's SetSiblingIndex also reorders roots within
            // the scene; here roots follow the order of GameObject.s_All.
            if (m_Parent == null) return;
            List<Transform> list = m_Parent.m_Children;
            list.Remove(this);
            list.Insert(Math.Max(0, Math.Min(index, list.Count)), this);
        }
    }

    /// <summary>Layout rectangle of a UI object: plain data.</summary>
    public partial class RectTransform : Transform
    {
        public enum Axis { Horizontal = 0, Vertical = 1 }

        public Vector2 sizeDelta { get; set; } = new Vector2(100f, 100f);

        public void SetSizeWithCurrentAnchors(Axis axis, float size)
        {
            Vector2 s = sizeDelta;
            // The size goes straight into sizeDelta. Unity derives sizeDelta from the anchors, so
            // the two agree only when the anchors on that axis coincide, as they do on a new
            // RectTransform.
            if (axis == Axis.Horizontal) s.x = size; else s.y = size;
            sizeDelta = s;
        }
    }

    // Attributes: markers only.
    [AttributeUsage(AttributeTargets.Field)] public sealed class SerializeField : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class HideInInspector : Attribute { }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TooltipAttribute : Attribute { public TooltipAttribute(string tooltip) { } }
    [AttributeUsage(AttributeTargets.Field, AllowMultiple = true)] public sealed class HeaderAttribute : Attribute { public HeaderAttribute(string header) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class RangeAttribute : Attribute { public RangeAttribute(float min, float max) { } }
    [AttributeUsage(AttributeTargets.Field)] public sealed class TextAreaAttribute : Attribute { public TextAreaAttribute(int minLines, int maxLines) { } }
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)] public sealed class ContextMenu : Attribute { public ContextMenu(string itemName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class AddComponentMenu : Attribute { public AddComponentMenu(string menuName) { } }
    [AttributeUsage(AttributeTargets.Class)] public sealed class CreateAssetMenuAttribute : Attribute
    {
        public string fileName { get; set; }
        public string menuName { get; set; }
    }
    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)] public sealed class RequireComponent : Attribute
    {
        internal Type m_Type0;
        public RequireComponent(Type requiredComponent) { m_Type0 = requiredComponent; }
    }
}
