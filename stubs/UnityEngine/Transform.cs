// Stand-in for the Unity engine's Transform: the hierarchy and local and world poses, without
// scale. The engine cannot be had here; this is written from the calls in this repository.
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Transform : Component, IEnumerable
    {
        private readonly List<Transform> children = new List<Transform>();
        public Vector3 localPosition = Vector3.zero;
        public Quaternion localRotation = Quaternion.identity;

        internal Transform()
        {
        }

        public Transform parent { get; private set; }

        public Vector3 position
        {
            get { return parent != null ? parent.position + parent.rotation * localPosition : localPosition; }
        }

        public Quaternion rotation
        {
            get { return parent != null ? parent.rotation * localRotation : localRotation; }
            set { localRotation = parent != null ? Quaternion.Inverse(parent.rotation) * value : value; }
        }

        /// <summary>
        /// Looks among the direct children only.
        /// </summary>
        public Transform Find(string childName)
        {
            // Unity's Transform.Find also takes a path such as "a/b" and walks down it; this stub
            // only matches a direct child's exact name, so a path with a slash gives null here.
            return children.FirstOrDefault(child => child.name == childName);
        }

        public void SetParent(Transform newParent, bool worldPositionStays)
        {
            Vector3 worldPosition = position;
            Quaternion worldRotation = rotation;
            if (parent != null)
            {
                parent.children.Remove(this);
            }
            parent = newParent;
            if (parent != null)
            {
                parent.children.Add(this);
            }
            if (worldPositionStays)
            {
                localPosition = parent != null ? Quaternion.Inverse(parent.rotation) * (worldPosition - parent.position) : worldPosition;
                rotation = worldRotation;
            }
        }

        public Vector3 InverseTransformPoint(Vector3 point)
        {
            return Quaternion.Inverse(rotation) * (point - position);
        }

        public IEnumerator GetEnumerator()
        {
            return children.ToList().GetEnumerator();
        }
    }
}
