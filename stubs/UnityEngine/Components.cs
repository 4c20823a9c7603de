// Stand-in for the Unity engine's renderers, materials, lights, colliders, sound and sprites. The
// engine cannot be had here; this is written from the calls in this repository. There is no
// renderer: a material keeps its colours and keywords, and AudioSource.Play prints a line.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Renderer : Component
    {
        public Bounds bounds;
        public Material[] materials = new Material[0];
    }

    public enum MaterialGlobalIlluminationFlags
    {
        None,
        RealtimeEmissive
    }

    public class Material : Object
    {
        private readonly Dictionary<string, Color> colors = new Dictionary<string, Color>();
        private readonly HashSet<string> keywords = new HashSet<string>();
        public MaterialGlobalIlluminationFlags globalIlluminationFlags;

        public bool HasProperty(string propertyName)
        {
            return colors.ContainsKey(propertyName);
        }

        public Color GetColor(string propertyName)
        {
            Color color;
            return colors.TryGetValue(propertyName, out color) ? color : Color.black;
        }

        public void SetColor(string propertyName, Color color)
        {
            colors[propertyName] = color;
        }

        public bool IsKeywordEnabled(string keyword)
        {
            return keywords.Contains(keyword);
        }

        public void EnableKeyword(string keyword)
        {
            keywords.Add(keyword);
        }

        public void DisableKeyword(string keyword)
        {
            keywords.Remove(keyword);
        }
    }

    public enum LightType
    {
        Point
    }

    public enum LightShadows
    {
        None
    }

    public class Light : Behaviour
    {
        public LightType type;
        public float range;
        public float intensity = 1f;
        public LightShadows shadows;
        public Color color = Color.white;
    }

    public class BoxCollider : Component
    {
        public bool isTrigger;
        public Vector3 center;
        public Vector3 size;
    }

    public class AudioClip : Object
    {
        public float length;
    }

    public class AudioSource : Behaviour
    {
        public bool playOnAwake = true;
        public bool loop;
        public AudioClip clip;

        /// <summary>
        /// The console is the speaker: each sound is a line naming the object that plays it.
        /// </summary>
        public void Play()
        {
            Console.WriteLine("Sound: " + name + " plays");
        }

        public void Stop()
        {
        }
    }

    public class Sprite : Object
    {
        internal Sprite()
        {
        }
    }
}
