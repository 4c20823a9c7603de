// Stand-in for the Unity engine's GameObject. The engine cannot be had here; this is written from
// the calls in this repository.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    public class GameObject : Object
    {
        private readonly List<Component> components = new List<Component>();
        public int layer;

        /// <summary>
        /// A GameObject made by a caller is in the scene; assets and copies being built are not.
        /// </summary>
        public GameObject(string name) : this(name, true)
        {
        }

        internal GameObject(string name, bool inScene)
        {
            this.name = name;
            transform = new Transform();
            transform.gameObject = this;
            components.Add(transform);
            if (inScene)
            {
                FrameLoop.Add(this);
            }
        }

        public Transform transform { get; }

        internal bool IsInScene { get; set; }

        internal IList<Component> Components
        {
            get { return components; }
        }

        public T AddComponent<T>() where T : Component
        {
            return (T)AddComponent(typeof(T));
        }

        internal Component AddComponent(Type type)
        {
            Component component = (Component)Activator.CreateInstance(type, true);
            component.gameObject = this;
            components.Add(component);
            if (IsInScene)
            {
                FrameLoop.Call(component, "Awake");
            }
            return component;
        }

        public T GetComponent<T>()
        {
            return components.OfType<T>().FirstOrDefault();
        }

        internal IEnumerable<GameObject> SelfAndDescendants()
        {
            yield return this;
            foreach (Transform child in transform)
            {
                foreach (GameObject descendant in child.gameObject.SelfAndDescendants())
                {
                    yield return descendant;
                }
            }
        }

        /// <summary>
        /// Every component is copied with the values of its public fields, as Unity copies the
        /// serialized ones; private state is left for Awake to set up.
        /// </summary>
        internal GameObject CopyHierarchy()
        {
            GameObject copy = new GameObject(name, false);
            copy.layer = layer;
            copy.transform.localPosition = transform.localPosition;
            copy.transform.localRotation = transform.localRotation;
            foreach (Component component in components.Where(component => !(component is Transform)))
            {
                Component componentCopy = copy.AddComponent(component.GetType());
                foreach (FieldInfo field in component.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public))
                {
                    field.SetValue(componentCopy, field.GetValue(component));
                }
            }
            foreach (Transform child in transform)
            {
                child.gameObject.CopyHierarchy().transform.SetParent(copy.transform, false);
            }
            return copy;
        }

        /// <summary>
        /// The whole hierarchy joins the scene first, then its components wake in component order,
        /// parents before children.
        /// </summary>
        internal void EnterScene()
        {
            List<GameObject> hierarchy = SelfAndDescendants().ToList();
            hierarchy.ForEach(FrameLoop.Add);
            foreach (GameObject gameObject in hierarchy)
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    FrameLoop.Call(component, "Awake");
                }
            }
        }

        internal void LeaveScene()
        {
            if (transform.parent != null)
            {
                transform.SetParent(null, true);
            }
            foreach (GameObject gameObject in SelfAndDescendants().ToList())
            {
                foreach (Component component in gameObject.components.ToArray())
                {
                    FrameLoop.Call(component, "OnDisable");
                    FrameLoop.Call(component, "OnDestroy");
                }
                FrameLoop.Remove(gameObject);
            }
        }
    }
}
