/*
 * Stand-in for UnityEngine, the game engine, which cannot be had here: objects, components and
 * positions, as far as the plug-in and its start use them.
 */
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    public class Object
    {
        public string name { get; set; }

        /// <summary>
        /// Unity removes the object at the end of the frame and, by overloading ==, makes it
        /// compare equal to null afterward. This stub only calls OnDestroy at once, so the object
        /// stays usable and never equals null.
        /// </summary>
        public static void Destroy(Object obj)
        {
            SendMessage(obj, "OnDestroy");
        }

        /// <summary>
        /// Calls the named method, private or not, as the engine calls Awake and OnDestroy.
        /// </summary>
        internal static void SendMessage(Object obj, string method)
        {
            obj.GetType()
                .GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(obj, null);
        }
    }

    public class Component : Object
    {
        public GameObject gameObject { get; internal set; }

        public Transform transform => gameObject.transform;

        public T GetComponentInChildren<T>() where T : Component => gameObject.GetComponentInChildren<T>();
    }

    public class MonoBehaviour : Component
    {
    }

    public class ScriptableObject : Object
    {
    }

    public class GameObject : Object
    {
        private readonly List<Component> _components = new List<Component>();

        public GameObject()
        {
            transform = new Transform { gameObject = this };
        }

        public Transform transform { get; }

        public T AddComponent<T>() where T : Component, new()
        {
            T component = new T { gameObject = this };
            _components.Add(component);
            SendMessage(component, "Awake");
            return component;
        }

        /// <summary>
        /// Searches this object first, then its children depth first.
        /// </summary>
        public T GetComponentInChildren<T>() where T : Component
        {
            foreach (Component component in _components)
            {
                if (component is T found) return found;
            }

            foreach (Transform child in transform.Children)
            {
                T found = child.gameObject.GetComponentInChildren<T>();
                if (found != null) return found;
            }

            return null;
        }
    }

    public class Transform : Component
    {
        private readonly List<Transform> _children = new List<Transform>();
        private Transform _parent;

        public Vector3 position { get; set; }

        public Transform parent
        {
            get => _parent;
            set
            {
                _parent?._children.Remove(this);
                _parent = value;
                _parent?._children.Add(this);
            }
        }

        internal IEnumerable<Transform> Children => _children;
    }

    public struct Vector3
    {
        public float x;
        public float y;
        public float z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public override string ToString() => $"({x}, {y}, {z})";
    }
}
