// Stand-in for Unity (UnityEngine): objects, components and the transform tree, only as the plugin and the game stand-in use them.
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        // Clones the object with its components (fields copied) and children, then wakes the clone's components.
        public static GameObject Instantiate(GameObject original, Transform parent)
        {
            GameObject clone = original.Copy(parent);
            foreach (Component component in clone.GetComponentsInChildren<Component>(true))
                GameObject.Wake(component);
            return clone;
        }
    }

    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();

        public GameObject(string name)
        {
            this.name = name;
            transform = new Transform();
            Attach(transform);
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T();
            Attach(component);
            Wake(component);
            return component;
        }

        public T GetComponentInChildren<T>(bool includeInactive)
        {
            return GetComponentsInChildren<T>(includeInactive).FirstOrDefault();
        }

        public T[] GetComponentsInChildren<T>(bool includeInactive)
        {
            // includeInactive is ignored, because this stub has no inactive objects; Unity skips
            // inactive children when it is false.
            List<T> found = components.OfType<T>().ToList();
            foreach (Transform child in transform.children)
                found.AddRange(child.gameObject.GetComponentsInChildren<T>(includeInactive));
            return found.ToArray();
        }

        internal GameObject Copy(Transform parent)
        {
            // The clone keeps the original's name; Unity's Instantiate adds "(Clone)" to it.
            GameObject copy = new GameObject(name);
            foreach (Component component in components)
                if (component != transform) copy.Attach(component.Copy());
            copy.transform.SetParent(parent);
            foreach (Transform child in transform.children)
                child.gameObject.Copy(copy.transform);
            return copy;
        }

        private void Attach(Component component)
        {
            component.gameObject = this;
            components.Add(component);
        }

        // Unity calls a component's Awake, private or not, when it comes to life.
        internal static void Wake(Component component)
        {
            MethodInfo awake = component.GetType().GetMethod("Awake",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (awake != null) awake.Invoke(component, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform { get { return gameObject.transform; } }

        public override string name { get { return gameObject.name; } set { gameObject.name = value; } }

        internal Component Copy()
        {
            // A shallow copy of every field, private ones included, so lists are shared with the
            // original; Unity copies only serialized fields and gives serialized lists copies of
            // their own.
            return (Component)MemberwiseClone();
        }
    }

    public class Transform : Component
    {
        internal readonly List<Transform> children = new List<Transform>();

        public Transform parent { get; private set; }

        public Transform root { get { return parent == null ? this : parent.root; } }

        public Transform GetChild(int index)
        {
            return children[index];
        }

        public void SetParent(Transform newParent)
        {
            if (parent != null) parent.children.Remove(this);
            parent = newParent;
            if (parent != null) parent.children.Add(this);
        }
    }

    public class MonoBehaviour : Component
    {
    }
}
