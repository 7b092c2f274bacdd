// Stand-in for the engine's (Unity's) object model: objects, game objects, components, behaviours
// and transforms. Only the members the project's files call; nothing is drawn.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Destruction is immediate here, unlike Unity, which completes Destroy later in the frame.
    /// Activation changes only a flag, so OnEnable and OnDisable are never sent. Awake is sent even
    /// to components of inactive game objects, which Unity wakes only once they become active.
    /// </summary>
    public class Object
    {
        private string objectName = "";
        internal bool destroyed;

        public virtual string name { get { return objectName; } set { objectName = value; } }

        // As in the engine, a destroyed object compares equal to null.
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = ReferenceEquals(a, null) || a.destroyed;
            bool bNull = ReferenceEquals(b, null) || b.destroyed;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) { return !(a == b); }
        /// <summary>
        /// Reference equality only: a destroyed object does not Equals null here, while Unity's
        /// Equals treats it as null, as == does.
        /// </summary>
        public override bool Equals(object other) { return ReferenceEquals(this, other); }
        public override int GetHashCode() { return base.GetHashCode(); }

        public static T Instantiate<T>(T original) where T : Object { return Instantiate(original, null); }

        /// <summary>
        /// Clones a game object: fresh components holding the original's field values, woken once
        /// the whole clone is built.
        /// </summary>
        public static T Instantiate<T>(T original, Transform parent) where T : Object
        {
            List<Component> made = new List<Component>();
            // Only game objects can be cloned here; any other object fails this cast, while Unity
            // also clones components and other assets.
            GameObject clone = GameObject.Clone((GameObject)(Object)original, parent, made);
            clone.name = original.name + "(Clone)";
            foreach (Component c in made)
                Host.Send(c, "Awake");
            return (T)(Object)clone;
        }

        public static void Destroy(Object obj)
        {
            if (obj == null)
                return;
            GameObject go = obj as GameObject;
            Component component = obj as Component;
            if (go != null)
            {
                foreach (Transform child in go.transform.children.ToArray())
                    Destroy(child.gameObject);
                go.transform.SetParent(null, false);
                Host.scene.Remove(go);
                foreach (Component c in go.components)
                    Gone(c);
            }
            else if (component != null)
            {
                Gone(component);
                component.gameObject.components.Remove(component);
            }
            obj.destroyed = true;
        }

        private static void Gone(Component c)
        {
            if (c.gameObject.inScene)
                Host.Send(c, "OnDestroy");
            c.destroyed = true;
        }

        public static T[] FindObjectsOfType<T>() where T : Object
        {
            // Only components are searched, so FindObjectsOfType<GameObject> finds nothing here,
            // unlike in Unity.
            return Host.scene.Where(g => g.activeInHierarchy).SelectMany(g => g.components.OfType<T>()).ToArray();
        }
    }

    public sealed class GameObject : Object
    {
        internal readonly List<Component> components = new List<Component>();
        // False for assets loaded from a bundle or the game's database: not woken, not in the scene.
        internal readonly bool inScene;
        private bool active = true;

        public GameObject(string name) : this(name, true) { }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            this.inScene = inScene;
            Attach(typeof(Transform));
            if (inScene)
                Host.scene.Add(this);
        }

        public Transform transform { get { return (Transform)components[0]; } }
        public int layer { get; set; }
        public bool activeSelf { get { return active; } }
        internal bool activeInHierarchy { get { return active && (transform.parent == null || transform.parent.gameObject.activeInHierarchy); } }

        public void SetActive(bool value) { active = value; }

        public T AddComponent<T>() where T : Component { return (T)AddComponent(typeof(T)); }

        /// <summary>
        /// Adds the components its [RequireComponent] attributes name first; wakes it in the scene.
        /// </summary>
        public Component AddComponent(Type componentType)
        {
            foreach (RequireComponent required in componentType.GetCustomAttributes(typeof(RequireComponent), true))
            {
                if (GetComponent(required.requiredType) == null)
                    AddComponent(required.requiredType);
            }
            Component c = Attach(componentType);
            if (inScene)
                Host.Send(c, "Awake");
            return c;
        }

        internal Component Attach(Type componentType)
        {
            Component c = (Component)Activator.CreateInstance(componentType, true);
            c.gameObject = this;
            components.Add(c);
            return c;
        }

        internal Component GetComponent(Type type) { return components.FirstOrDefault(type.IsInstanceOfType); }
        public T GetComponent<T>() where T : Component { return components.OfType<T>().FirstOrDefault(); }

        /// <summary>
        /// This object's and its descendants' components in hierarchy order.
        /// </summary>
        public T[] GetComponentsInChildren<T>(bool includeInactive = false)
        {
            List<T> found = new List<T>();
            Collect(found, includeInactive);
            return found.ToArray();
        }

        private void Collect<T>(List<T> found, bool includeInactive)
        {
            if (!active && !includeInactive)
                return;
            found.AddRange(components.OfType<T>());
            foreach (Transform child in transform.children)
                child.gameObject.Collect(found, includeInactive);
        }

        internal static GameObject Clone(GameObject source, Transform parent, List<Component> made)
        {
            GameObject copy = new GameObject(source.name, true) { active = source.active, layer = source.layer };
            foreach (Component c in source.components)
            {
                Component fresh = c is Transform ? copy.transform : copy.Attach(c.GetType());
                for (Type t = c.GetType(); t != typeof(Object); t = t.BaseType)
                {
                    // Every instance field is copied, private and unserialized ones too. Component
                    // and game object references stay unset instead of pointing into the clone, as
                    // Unity remaps them.
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                    {
                        // Values and assets are copied; references into a hierarchy and listeners are not.
                        Type ft = f.FieldType;
                        if (ft.IsValueType || ft == typeof(string) || (typeof(Object).IsAssignableFrom(ft) && !typeof(Component).IsAssignableFrom(ft) && ft != typeof(GameObject)))
                            f.SetValue(fresh, f.GetValue(c));
                    }
                }
                made.Add(fresh);
            }
            copy.transform.SetParent(parent, false);
            foreach (Transform child in source.transform.children.ToArray())
                Clone(child.gameObject, copy.transform, made);
            return copy;
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }
        public Transform transform { get { return gameObject.transform; } }
        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        public T GetComponent<T>() where T : Component { return gameObject.GetComponent<T>(); }
        public T GetComponentInChildren<T>() { return gameObject.GetComponentsInChildren<T>().FirstOrDefault(); }
        public T[] GetComponentsInChildren<T>(bool includeInactive = false) { return gameObject.GetComponentsInChildren<T>(includeInactive); }
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour
    {
        /// <summary>
        /// Runs the routine to its first yield now, then once a frame until it ends or this object
        /// is destroyed.
        /// </summary>
        public Coroutine StartCoroutine(IEnumerator routine) { return new Coroutine(this, routine); }
    }

    public class Transform : Component
    {
        private Transform parentTransform;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent { get { return parentTransform; } set { SetParent(value, true); } }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 oldPosition = position;
            Quaternion oldRotation = rotation;
            parentTransform?.children.Remove(this);
            parentTransform = parent;
            parent?.children.Add(this);
            // Only position and rotation are kept; the local scale stays as it was, while Unity's
            // SetParent also adjusts scale to keep the world size.
            if (worldPositionStays)
            {
                position = oldPosition;
                rotation = oldRotation;
            }
        }

        public Vector3 position
        {
            get { return parent == null ? localPosition : parent.TransformPoint(localPosition); }
            set { localPosition = parent == null ? value : parent.InverseTransformPoint(value); }
        }

        public Quaternion rotation
        {
            get { return parent == null ? localRotation : parent.rotation * localRotation; }
            set { localRotation = parent == null ? value : Quaternion.Inverse(parent.rotation) * value; }
        }

        public Vector3 forward { get { return rotation * new Vector3(0, 0, 1); } }

        /// <summary>
        /// Only direct children are matched by name; Unity's Find also follows a path such as "a/b"
        /// down the hierarchy.
        /// </summary>
        public Transform Find(string childName) { return children.FirstOrDefault(c => c.name == childName); }

        /// <summary>
        /// Whether this is that transform or one of its descendants.
        /// </summary>
        public bool IsChildOf(Transform ancestor) { return this == ancestor || (parent != null && parent.IsChildOf(ancestor)); }

        private Vector3 TransformPoint(Vector3 p)
        {
            Vector3 inParent = localRotation * new Vector3(p.x * localScale.x, p.y * localScale.y, p.z * localScale.z) + localPosition;
            return parent == null ? inParent : parent.TransformPoint(inParent);
        }

        private Vector3 InverseTransformPoint(Vector3 world)
        {
            Vector3 p = Quaternion.Inverse(localRotation) * ((parent == null ? world : parent.InverseTransformPoint(world)) - localPosition);
            return new Vector3(p.x / localScale.x, p.y / localScale.y, p.z / localScale.z);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class RequireComponent : Attribute
    {
        public readonly Type requiredType;
        public RequireComponent(Type requiredComponent) { requiredType = requiredComponent; }
    }

    [AttributeUsage(AttributeTargets.Field)]
    public sealed class SerializeField : Attribute { }
}
