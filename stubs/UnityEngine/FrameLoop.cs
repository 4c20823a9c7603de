// Stand-in for the Unity engine's player loop, and its Time. The engine cannot be had here; the
// host runs frames through FrameLoop.Run, which is this stand-in's own member.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    /// <summary>
    /// Drives the scene by hand: each frame of Run advances Time by a fixed 0.02 s, calls Update on
    /// enabled components in the scene, resumes coroutines and carries out due destroys, so nothing
    /// changes between calls.
    /// </summary>
    public static class FrameLoop
    {
        internal const float FrameTime = 0.02f;

        private static readonly List<GameObject> sceneObjects = new List<GameObject>();
        private static readonly List<KeyValuePair<MonoBehaviour, IEnumerator>> coroutines = new List<KeyValuePair<MonoBehaviour, IEnumerator>>();
        private static readonly List<KeyValuePair<GameObject, float>> pendingDestroys = new List<KeyValuePair<GameObject, float>>();
        private static readonly Dictionary<KeyValuePair<Type, string>, MethodInfo> messageMethods = new Dictionary<KeyValuePair<Type, string>, MethodInfo>();
        private static int frameCount;

        /// <summary>
        /// Runs frames for that many seconds at 50 frames a second: each moves Time on, runs Update
        /// across the scene, resumes coroutines and carries out the Destroys that are due.
        /// </summary>
        public static void Run(float seconds)
        {
            int frames = (int)Math.Round(seconds / FrameTime);
            for (int frame = 0; frame < frames; frame++)
            {
                frameCount++;
                Time.time = frameCount * FrameTime;
                foreach (GameObject gameObject in sceneObjects.ToArray())
                {
                    foreach (Component component in gameObject.Components.ToArray())
                    {
                        Behaviour behaviour = component as Behaviour;
                        if (gameObject.IsInScene && (behaviour == null || behaviour.enabled))
                        {
                            Call(component, "Update");
                        }
                    }
                }

                foreach (KeyValuePair<MonoBehaviour, IEnumerator> coroutine in coroutines.ToArray())
                {
                    if (!coroutine.Key.gameObject.IsInScene || !coroutine.Value.MoveNext())
                    {
                        coroutines.Remove(coroutine);
                    }
                }

                foreach (KeyValuePair<GameObject, float> destroy in pendingDestroys.Where(destroy => destroy.Value <= Time.time).ToArray())
                {
                    pendingDestroys.Remove(destroy);
                    destroy.Key.LeaveScene();
                }
            }
        }

        internal static void Add(GameObject gameObject)
        {
            gameObject.IsInScene = true;
            sceneObjects.Add(gameObject);
        }

        internal static void Remove(GameObject gameObject)
        {
            gameObject.IsInScene = false;
            sceneObjects.Remove(gameObject);
        }

        internal static void AddCoroutine(MonoBehaviour owner, IEnumerator routine)
        {
            coroutines.Add(new KeyValuePair<MonoBehaviour, IEnumerator>(owner, routine));
        }

        internal static void ScheduleDestroy(GameObject gameObject, float delay)
        {
            // A zero delay removes the object at once in this stub, while Unity defers
            // Object.Destroy to the end of the current frame.
            if (delay <= 0f)
            {
                gameObject.LeaveScene();
                return;
            }
            pendingDestroys.Add(new KeyValuePair<GameObject, float>(gameObject, Time.time + delay));
        }

        /// <summary>
        /// Finds a message such as Awake or Update by name, private ones included, as Unity does.
        /// </summary>
        internal static void Call(Component component, string message)
        {
            var key = new KeyValuePair<Type, string>(component.GetType(), message);
            MethodInfo method;
            if (!messageMethods.TryGetValue(key, out method))
            {
                for (Type type = component.GetType(); type != null && method == null; type = type.BaseType)
                {
                    method = type.GetMethod(message, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
                }
                messageMethods[key] = method;
            }
            if (method != null)
            {
                method.Invoke(component, BindingFlags.DoNotWrapExceptions, null, null, null);
            }
        }
    }

    public static class Time
    {
        public static float time { get; internal set; }

        public static float deltaTime
        {
            // Fixed at 0.02 s in this stub; in Unity it is the measured length of the last frame.
            get { return FrameLoop.FrameTime; }
        }
    }
}
