// Stand-in for the Unity engine's Object: names, Instantiate and Destroy. The engine cannot be had
// here; this is written from the calls in this repository.
namespace UnityEngine
{
    public class Object
    {
        public virtual string name { get; set; }

        /// <summary>
        /// Copies the whole hierarchy, names the copy "<name>(Clone)", places it and puts it in the
        /// scene, where its components wake.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Vector3 position, Quaternion rotation)
        {
            GameObject copy = original.CopyHierarchy();
            copy.name = original.name + "(Clone)";
            copy.transform.localPosition = position;
            copy.transform.localRotation = rotation;
            copy.EnterScene();
            return copy;
        }

        public static void Destroy(Object target)
        {
            Destroy(target, 0f);
        }

        public static void Destroy(Object target, float delay)
        {
            // Only a GameObject has a place in the scene to leave; a material is left to the
            // garbage collector.
            GameObject gameObject = target as GameObject;
            if (gameObject != null)
            {
                FrameLoop.ScheduleDestroy(gameObject, delay);
            }
        }
    }
}
