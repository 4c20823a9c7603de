// Stand-in for the Unity engine's AssetBundle. The engine cannot be had here, nor the toys' art:
// this reads the placeholder bundle's text, one asset a line, "Type Name", and for a GameObject its
// children as paths and its components as +Type.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UnityEngine
{
    public class AssetBundle : Object
    {
        private readonly List<Object> assets = new List<Object>();

        /// <summary>
        /// Gives null for bytes that are not a bundle: text that is not UTF-8, or a line that names
        /// no asset it knows.
        /// </summary>
        public static AssetBundle LoadFromMemory(byte[] binary)
        {
            string text;
            try
            {
                text = new UTF8Encoding(false, true).GetString(binary);
            }
            catch (ArgumentException)
            {
                return null;
            }

            AssetBundle bundle = new AssetBundle();
            foreach (string line in text.Split('\n').Select(line => line.Trim()))
            {
                if (line.Length == 0 || line.StartsWith("#"))
                {
                    continue;
                }

                string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
                Object asset = null;
                if (words.Length == 2 && words[0] == "Sprite")
                {
                    asset = new Sprite { name = words[1] };
                }
                else if (words.Length >= 2 && words[0] == "GameObject")
                {
                    asset = ReadGameObject(words);
                }
                if (asset == null)
                {
                    return null;
                }
                bundle.assets.Add(asset);
            }
            return bundle;
        }

        /// <summary>
        /// The GameObject is an asset, not in the scene, so what is added to it neither wakes nor
        /// updates.
        /// </summary>
        private static GameObject ReadGameObject(string[] words)
        {
            GameObject asset = new GameObject(words[1], false);
            foreach (string word in words.Skip(2))
            {
                if (word.StartsWith("+"))
                {
                    Type componentType = typeof(AssetBundle).Assembly.GetType("UnityEngine." + word.Substring(1));
                    if (componentType == null || !componentType.IsSubclassOf(typeof(Component)))
                    {
                        return null;
                    }
                    asset.AddComponent(componentType);
                    continue;
                }

                Transform parent = asset.transform;
                foreach (string childName in word.Split('/'))
                {
                    Transform child = parent.Find(childName);
                    if (child == null)
                    {
                        child = new GameObject(childName, false).transform;
                        child.SetParent(parent, false);
                    }
                    parent = child;
                }
            }
            return asset;
        }

        public T LoadAsset<T>(string name) where T : Object
        {
            return assets.OfType<T>().FirstOrDefault(asset => asset.name == name);
        }
    }
}
