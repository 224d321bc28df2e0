// Stand-in for the Unity engine (UnityEngine): objects, components, the transform tree and the
// frame loop. Engine is the host's side: it plays one frame at a time.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        internal bool destroyed;

        public virtual string name { get; set; }

        private static bool Alive(Object o) => !(o is null) && !o.destroyed;

        /// <summary>A destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b) => Alive(a) ? ReferenceEquals(a, b) : !Alive(b);
        public static bool operator !=(Object a, Object b) => !(a == b);
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => base.GetHashCode();

        /// <summary>Takes effect at the end of the frame, with the object's children.</summary>
        public static void Destroy(Object obj)
        {
            if (!(obj is null)) Engine.pending.Add(obj);
        }

        /// <summary>Copies the whole tree with its components; the copy's root is "name(Clone)".</summary>
        public static GameObject Instantiate(GameObject original)
        {
            Dictionary<Object, Object> copies = new Dictionary<Object, Object>();
            GameObject root = GameObject.CopyTree(original, null, copies);
            root.name = original.name + "(Clone)";
            foreach (Component c in copies.Values.OfType<Component>().Where(c => !(c is Transform)))
                c.Remap(copies);
            // Sends OnEnable even to a behaviour whose enabled is false; Unity sends it only to
            // enabled behaviours.
            foreach (MonoBehaviour b in root.GetComponentsInChildren<MonoBehaviour>())
            {
                Engine.Send(b, "Awake");
                Engine.Send(b, "OnEnable");
            }
            return root;
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();

        public GameObject(string name = "New Game Object") : this(name, true) { }

        /// <summary>Assets loaded from a bundle are not in the scene, so they play no frames.</summary>
        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform(this);
            components.Add(transform);
            if (inScene) Engine.scene.Add(this);
        }

        public Transform transform { get; }
        public bool activeSelf { get; private set; } = true;
        public bool activeInHierarchy => activeSelf && (transform.parent is null || transform.parent.gameObject.activeInHierarchy);

        /// <summary>
        /// Only sets the flag: no OnEnable or OnDisable is sent and a component added while
        /// inactive never gets Awake, unlike Unity, which sends these when the object's activity
        /// changes.
        /// </summary>
        public void SetActive(bool value) => activeSelf = value;

        public T AddComponent<T>() where T : Component => (T)AddComponent(typeof(T));

        /// <summary>Runs Awake and then OnEnable at once when the object is active.</summary>
        public Component AddComponent(Type type)
        {
            Component c = (Component)Activator.CreateInstance(type, true);
            c.gameObject = this;
            components.Add(c);
            if (c is MonoBehaviour b && activeInHierarchy)
            {
                Engine.Send(b, "Awake");
                Engine.Send(b, "OnEnable");
            }
            return c;
        }

        public T GetComponent<T>() => components.OfType<T>().FirstOrDefault();

        /// <summary>This object first, then its children depth first.</summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!includeInactive && !activeInHierarchy) return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children) child.gameObject.Collect(found, includeInactive);
        }

        public T GetComponentInChildren<T>() => GetComponentsInChildren<T>().FirstOrDefault();

        public T GetComponentInParent<T>()
        {
            for (Transform t = transform; !(t is null); t = t.parent)
            {
                T c = t.gameObject.GetComponent<T>();
                if (c != null) return c;
            }
            return default;
        }

        internal static GameObject CopyTree(GameObject original, Transform parent, Dictionary<Object, Object> copies)
        {
            GameObject copy = new GameObject(original.name) { activeSelf = original.activeSelf };
            copies[original] = copy;
            copies[original.transform] = copy.transform;
            copy.transform.SetParent(parent, false);
            copy.transform.localPosition = original.transform.localPosition;
            copy.transform.localRotation = original.transform.localRotation;
            copy.transform.localScale = original.transform.localScale;
            foreach (Component c in original.components.Where(c => !(c is Transform)))
            {
                Component cc = c.Copy();
                cc.gameObject = copy;
                copy.components.Add(cc);
                copies[c] = cc;
            }
            foreach (Transform child in original.transform.children) CopyTree(child.gameObject, copy.transform, copies);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() => gameObject.GetComponent<T>();
        public T GetComponentInChildren<T>() => gameObject.GetComponentInChildren<T>();
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) => gameObject.GetComponentsInChildren<T>(includeInactive);
        public T GetComponentInParent<T>() => gameObject.GetComponentInParent<T>();

        /// <summary>
        /// Copies every field, private and unserialized ones too, and shares Lists and other plain
        /// references with the original, since Remap replaces only Unity objects and arrays;
        /// Unity's Instantiate copies serialized fields by value and leaves the rest at their
        /// initial values.
        /// </summary>
        internal Component Copy() => (Component)MemberwiseClone();

        /// <summary>After a copy: fields that point into the copied tree point at the copies, and
        /// arrays are the copy's own.</summary>
        internal void Remap(Dictionary<Object, Object> copies)
        {
            for (Type t = GetType(); t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object value = f.GetValue(this);
                    if (value is Object o && copies.TryGetValue(o, out Object copy)) f.SetValue(this, copy);
                    else if (value is Array array)
                    {
                        Array own = (Array)array.Clone();
                        for (int i = 0; i < own.Length; i++)
                            if (own.GetValue(i) is Object e && copies.TryGetValue(e, out Object ec)) own.SetValue(ec, i);
                        f.SetValue(this, own);
                    }
                }
            }
        }
    }

    public class Behaviour : Component
    {
        /// <summary>
        /// Setting it sends no OnEnable or OnDisable, unlike Unity.
        /// </summary>
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
    }

    /// <summary>position and rotation are world values derived through the parents.</summary>
    public sealed class Transform : Component, IEnumerable
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        internal Transform(GameObject owner) { gameObject = owner; }

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent
        {
            get => parentTransform;
            set => SetParent(value, true);
        }

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentTransform is null ? local : parentTransform.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix => localToWorldMatrix.inverse;

        public Vector3 position
        {
            get => parentTransform is null ? localPosition : parentTransform.localToWorldMatrix.MultiplyPoint3x4(localPosition);
            set => localPosition = parentTransform is null ? value : parentTransform.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentTransform is null ? localRotation : parentTransform.rotation * localRotation;
            set => localRotation = parentTransform is null ? value : Quaternion.Inverse(parentTransform.rotation) * value;
        }

        public Vector3 lossyScale => localToWorldMatrix.lossyScale;
        public Vector3 up => rotation * Vector3.up;

        public Vector3 InverseTransformPoint(Vector3 position) => worldToLocalMatrix.MultiplyPoint3x4(position);

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 pos = position, scale = lossyScale;
            Quaternion rot = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = newParent;
            newParent?.children.Add(this);
            if (!worldPositionStays) return;
            position = pos;
            rotation = rot;
            Vector3 s = newParent is null ? Vector3.one : newParent.lossyScale;
            localScale = new Vector3(scale.x / s.x, scale.y / s.y, scale.z / s.z);
        }

        /// <summary>The direct children.</summary>
        public IEnumerator GetEnumerator() => children.ToArray().GetEnumerator();
    }

    [AttributeUsage(AttributeTargets.Class)]
    public sealed class DefaultExecutionOrder : Attribute
    {
        public DefaultExecutionOrder(int order) { this.order = order; }
        public int order { get; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute
    {
    }

    public static class Time
    {
        public static float deltaTime { get; internal set; }
        public static float time { get; internal set; }
    }

    /// <summary>The host's side of the engine: plays frames and clears the scene.</summary>
    public static class Engine
    {
        internal static readonly List<GameObject> scene = new List<GameObject>();
        internal static readonly List<Object> pending = new List<Object>();
        private static readonly Dictionary<(Type, string), MethodInfo> messages = new Dictionary<(Type, string), MethodInfo>();

        /// <summary>One frame of dt seconds: Update, then LateUpdate of every enabled behaviour on
        /// an active object, each pass ordered by DefaultExecutionOrder; destroys happen after.</summary>
        public static void Step(float dt)
        {
            // No Start is sent, which Unity sends once before a behaviour's first Update, and no
            // FixedUpdate.
            Time.deltaTime = dt;
            Time.time += dt;
            Pass("Update");
            Pass("LateUpdate");
            FlushDestroys();
        }

        /// <summary>Destroys every object in the scene at once and sets the clock back to 0.</summary>
        public static void Reset()
        {
            scene.ForEach(Object.Destroy);
            FlushDestroys();
            Time.time = 0f;
        }

        private static void Pass(string message)
        {
            List<MonoBehaviour> run = scene.Where(g => g.activeInHierarchy)
                .SelectMany(g => g.components.OfType<MonoBehaviour>())
                .OrderBy(b => b.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ToList();
            foreach (MonoBehaviour b in run)
                if (!b.destroyed && b.enabled && b.gameObject.activeInHierarchy) Send(b, message);
        }

        /// <summary>Calls the behaviour's method of that name, if it has one. As in Unity, an
        /// exception is logged and the frame goes on.</summary>
        internal static void Send(MonoBehaviour b, string message)
        {
            if (!messages.TryGetValue((b.GetType(), message), out MethodInfo method))
            {
                for (Type t = b.GetType(); method == null && t != null; t = t.BaseType)
                    method = t.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                messages[(b.GetType(), message)] = method;
            }
            try { method?.Invoke(b, null); }
            catch (TargetInvocationException e) { Console.WriteLine(e.InnerException); }
        }

        private static void FlushDestroys()
        {
            while (pending.Count > 0)
            {
                Object o = pending[0];
                pending.RemoveAt(0);
                DestroyNow(o);
            }
        }

        private static void DestroyNow(Object o)
        {
            if (o is Transform t) o = t.gameObject;
            if (o.destroyed) return;
            if (o is GameObject go)
            {
                foreach (Transform child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (Component c in go.components.Where(c => !(c is Transform)).ToArray()) DestroyNow(c);
                go.transform.SetParent(null, false);
                go.transform.destroyed = true;
                scene.Remove(go);
            }
            else if (o is Component c)
            {
                // Only OnDestroy is sent; Unity first sends OnDisable to an enabled behaviour on
                // an active object.
                if (c is MonoBehaviour b) Send(b, "OnDestroy");
                c.gameObject.components.Remove(c);
            }
            o.destroyed = true;
        }
    }
}
