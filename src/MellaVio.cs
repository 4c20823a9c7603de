/*
 * Starts the plugin: applies Harmony patches, loads the toy AssetBundle embedded in the DLL for
 * the current platform, and sets up toy config and build categories through ToyRegistrar. Toy
 * registration waits until Jotunn reports its prefabs registered and a ZNetScene exists. OnDestroy
 * unsubscribes the event and removes the patches.
 */
using System.Collections;
using System.Reflection;
using BepInEx;
using HarmonyLib;
using Jotunn.Managers;
using UnityEngine;

namespace MellaVio
{
    [BepInPlugin(PluginGUID, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [BepInDependency("syrino.currency")]
    public class MellaVio : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony instance id, which UnpatchSelf relies on.
        /// </summary>
        public const string PluginGUID = "MellaVio";
        public const string PluginName = "MellaVio";
        public const string PluginVersion = "1.0.1";

        internal static BepInEx.Configuration.ConfigFile ModConfig;

        private AssetBundle toysBundle;
        private Harmony harmony;
        private bool prefabEventRegistered;

        private void Awake()
        {
            ModConfig = Config;
            harmony = new Harmony(PluginGUID);
            harmony.PatchAll();

            string bundleResource = GetPlatformBundleResourcePath();
            toysBundle = EmbeddedAssetBundleLoader.LoadBundle(bundleResource);
            // Returns before config, categories and the event subscription, so no toys are
            // registered without the bundle.
            if (toysBundle == null)
            {
                Logger.LogError("Failed to load embedded AssetBundle: " + bundleResource);
                return;
            }

            ToyRegistrar.InitConfig(Config);

            foreach (string category in ToyRegistrar.GetAllCategories())
            {
                PieceManager.Instance.AddPieceCategory(category);
            }

            // The flag lets OnDestroy unsubscribe only after this subscription happened.
            PrefabManager.OnPrefabsRegistered += OnPrefabsRegistered;
            prefabEventRegistered = true;
        }

        private static string GetPlatformBundleResourcePath()
        {
            switch (Application.platform)
            {
                case RuntimePlatform.WindowsPlayer:
                case RuntimePlatform.WindowsEditor:
                    return "MellaVio.mellavio_windows";
                case RuntimePlatform.OSXPlayer:
                case RuntimePlatform.OSXEditor:
                    return "MellaVio.mellavio_mac";
                // Any platform other than macOS, Linux included, gets the Windows bundle.
                default:
                    return "MellaVio.mellavio_windows";
            }
        }

        private void OnDestroy()
        {
            if (prefabEventRegistered)
            {
                PrefabManager.OnPrefabsRegistered -= OnPrefabsRegistered;
                prefabEventRegistered = false;
            }

            if (harmony != null)
            {
                harmony.UnpatchSelf();
            }
        }

        private void OnPrefabsRegistered()
        {
            // Runs as a coroutine on this plugin, so it ends if the plugin is destroyed.
            StartCoroutine(DelayedRegister(toysBundle));
        }

        private IEnumerator DelayedRegister(AssetBundle bundle)
        {
            // Checks once per frame until ZNetScene.instance exists.
            while (ZNetScene.instance == null)
            {
                yield return null;
            }
            ToyRegistrar.RegisterAllToys(bundle);
        }
    }

    /// <summary>
    /// Loads an AssetBundle from an embedded resource in the DLL.
    /// </summary>
    public static class EmbeddedAssetBundleLoader
    {
        public static AssetBundle LoadBundle(string resourcePath)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            // Looks the name up among the assembly's manifest resources; the stream is null when
            // no resource has that name.
            using (System.IO.Stream stream = assembly.GetManifestResourceStream(resourcePath))
            {
                if (stream == null)
                {
                    Debug.LogError("AssetBundle resource not found: " + resourcePath);
                    return null;
                }

                using (System.IO.MemoryStream memoryStream = new System.IO.MemoryStream())
                {
                    // LoadFromMemory takes a byte array, so the whole resource is copied into
                    // memory first.
                    stream.CopyTo(memoryStream);
                    return AssetBundle.LoadFromMemory(memoryStream.ToArray());
                }
            }
        }
    }
}
