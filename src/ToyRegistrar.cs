/*
 * Registers a fixed catalogue of toy build pieces from a Unity AssetBundle into the Valheim hammer
 * menu through Jotunn, with BepInEx settings for the menu tab, each toy's visibility, comfort and
 * build cost. InitConfig binds the tab, visibility and comfort entries into shared static fields
 * and should run before RegisterAllToys, or the built-in defaults are used. RegisterAllToys first
 * hands the bundle's sound prefabs to the interaction components' static Configure methods, then
 * calls RegisterToy once per catalogue entry. RegisterToy prepares the prefab's network, piece and
 * wear components and attaches interaction components by prefab name. It then resolves a validated
 * requirement list and adds the piece to Jotunn's PieceManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MellaVio
{
    /// <summary>
    /// Holds all registration state in static fields, so the config binding and the registration
    /// pass each take effect once per process.
    /// </summary>
    public static class ToyRegistrar
    {
        /// <summary>
        /// Asset names of the sound prefabs loaded from the same bundle as the toys; a missing one
        /// only produces a warning.
        /// </summary>
        private const string BoxMoveSoundPrefabName = "sfx_RWtoys_Box_Move";
        private const string RockingHorseSoundPrefabName = "sfx_RWtoys_RockingHorse_Creak";
        private const string RobotBlueSoundPrefabName = "sfx_RWtoys_Robot_Blue";
        private const string ElephantSoundPrefabName = "sfx_RWtoys_Elephant";
        private const string EggSoundPrefabName = "sfx_RWtoys_Egg";
        private const string PlaneSoundPrefabName = "sfx_RWtoys_Plane";
        private const string TrainSoundPrefabName = "sfx_RWtoys_Train";
        /// <summary>
        /// Tab used whenever the configured value is unbound, empty or whitespace; see
        /// GetConfiguredHammerTab.
        /// </summary>
        private const string DefaultHammerTab = "Syrino";
        /// <summary>
        /// Stays null until InitConfig binds it, and InitConfig also treats a non-null value as
        /// "already initialised".
        /// </summary>
        private static ConfigEntry<string> hammerTabConfig;
        /// <summary>
        /// Set only at the end of a full registration pass; the null-bundle exit leaves it false,
        /// so a later call can still register.
        /// </summary>
        private static bool wasAlreadyRegistered = false;
        /// <summary>
        /// Keys ignore case; a prefab name with no entry counts as visible in IsToyEnabled.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<bool>> toyVisibilityConfigs = new Dictionary<string, ConfigEntry<bool>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys ignore case; a prefab name with no entry falls back to the registration's own
        /// comfort value in GetConfiguredComfort.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<int>> toyComfortConfigs = new Dictionary<string, ConfigEntry<int>>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Binds settings at most once: after the first call with a non-null file, any later call
        /// returns at once, even with a different ConfigFile.
        /// </summary>
        public static void InitConfig(ConfigFile config)
        {
            // With a null file nothing is bound and the dictionaries stay empty, so every toy is
            // visible and uses its default comfort.
            if (config == null || hammerTabConfig != null)
            {
                return;
            }

            hammerTabConfig = config.Bind(
                "General",
                "CustomHammerTab",
                DefaultHammerTab,
                "Hammer build-menu tab used for every MellaVio prefab. Restart Valheim after changing this setting.");

            // Each toy gets one visibility and one comfort entry, both keyed by its prefab name,
            // in two separate sections.
            foreach (ToyRegistration registration in AllRegistrations)
            {
                toyVisibilityConfigs[registration.PrefabName] = config.Bind(
                    "Toy Visibility",
                    registration.PrefabName,
                    true,
                    "Set to false to hide this toy from the hammer build menu. Restart Valheim after changing this setting.");

                // The registration's comfort becomes the default. Negative values typed by a user
                // are stored as-is and only clamped to zero when read.
                toyComfortConfigs[registration.PrefabName] = config.Bind(
                    "Comfort Levels",
                    registration.PrefabName,
                    registration.Comfort,
                    "Comfort provided by this toy. Set to 0 to disable comfort. Restart Valheim after changing this setting.");
            }
        }

        /// <summary>
        /// Catalogue in registration order. Each PrefabName is the asset name for both the prefab
        /// and its icon Sprite. It is also the key in the Toy Visibility, Comfort Levels and Build
        /// Costs sections, and the string matched when attaching interaction components.
        /// </summary>
        public static readonly List<ToyRegistration> AllRegistrations = new List<ToyRegistration>
        {
            new ToyRegistration("RWtoys_Wooden_Horse", "Wooden Rocking Horse", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 75, 0, true) }, "An interactive wooden rocking horse.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_train", "Toy Train", new RequirementConfig[] {
                new RequirementConfig("RWc_Wolf", 5, 0, true) }, "An interactive toy train that circles its track.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_elephant", "Wind-Up Elephant", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 30, 0, true) }, "An interactive wind-up toy elephant.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Yellow_Box", "A/B/C/D/E/F YELLOW BOX", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 5, 0, true) }, "Place the box down, then rotate.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Blue_Box", "G/H/I/J/K/L BLUE BOX", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 5, 0, true) }, "Place the box down, then rotate.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Green_Box", "M/N/O/P/Q/R GREEN BOX", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 5, 0, true) }, "Place the box down, then rotate.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Orange_Box", "S/T/U/V/W/X ORANGE BOX", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 5, 0, true) }, "Place the box down, then rotate.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_LightOrange_Box", "Y/Z/!/?/,/. LIGHT-ORANGE BOX", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 5, 0, true) }, "Place the box down, then rotate.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Robot", "It's Me, Mario, the Little Robot", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 15, 0, true) }, "Just a robot toy.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Robot_Egg", "Wind-Up Robot Egg", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 40, 0, true) }, "An interactive wind-up robot toy.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_cone", "Rainbow Ring Stacker Toy", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 5, 0, true) }, "A colorful rainbow ring stacker toy.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Rocket", "Rocket Toy", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 10, 0, true) }, "A futuristic toy.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Robot_Blue", "Blue Robot Toy", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 40, 0, true) }, "A futuristic robot toy.", 0, "piece_workbench"),
			new ToyRegistration("RWtoys_Boat", "Toy Boat", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 10, 0, true) }, "A futuristic boat toy.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Plane", "Toy Plane", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 25, 0, true) }, "A futuristic plane toy.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_yoyo", "Toy Yo-Yo", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 20, 0, true) }, "An interactive yo-yo toy.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Little_Girl", "Doll", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 80, 0, true) }, "A little girl doll.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Little_Sitting_Girl", "Sitting Doll", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 80, 0, true) }, "A little girl doll sitting down.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Dog", "Little Dog on Wheels", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 60, 0, true) }, "A cute little dog on wheels.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Clown", "Scary Clown", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 100, 0, true) }, "I know what you did last year!", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Cat", "Cute Cat Toy", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 50, 0, true) }, "An adorable little cat toy.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_Bear", "Cute Bear Toy", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 50, 0, true) }, "An adorable little bear toy.", 1, "piece_workbench"),
            new ToyRegistration("RWtoys_Telescope", "Toy Telescope", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 15, 0, true) }, "A toy telescope.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_musketeer", "Toy Musketeer", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 10, 0, true) }, "A toy musketeer.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_SmallBear", "Small Bear Toy", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 5, 0, true) }, "A small toy.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_DeerGlobe", "Deer Globe", new RequirementConfig[] {
                new RequirementConfig("RWc_Bear", 10, 0, true) }, "A small DeerGlobe.", 1, "piece_workbench"),
            new ToyRegistration("RWtoys_HotAirBalloon", "Wooden Hot Air Balloon", new RequirementConfig[] {
                new RequirementConfig("RWc_Bear", 12, 0, true) }, "A Hot Air Balloon.", 0, "piece_workbench"),
			new ToyRegistration("RWtoys_WitchCat", "A purr-fect spooky companion", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 8, 0, true),
				new RequirementConfig("RWc_Bear", 8, 0, true),
				new RequirementConfig("RWc_Snake", 8, 0, true) }, "A mischievous little witch cat sitting on a carved pumpkin, bringing spooky magic to your home.", 1, "piece_workbench"),
            new ToyRegistration("RWtoys_WoodenBear", "A cute wooden  bear toy", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 15, 0, true) }, "A mischievous little witch cat sitting on a carved pumpkin, bringing spooky magic to your home.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_IndianHat", "A toy Indian Hat", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 5, 0, true), new RequirementConfig("RWc_Bear", 5, 0, true) }, "Not a real hat.", 0, "piece_workbench"),
            new ToyRegistration("RWtoys_SpaceHat", "A toy Kosmonaut Hat", new RequirementConfig[] {
                new RequirementConfig("RWc_Wolf", 2, 0, true) }, "Not a real hat.", 0, "piece_workbench"),
			new ToyRegistration("RWtoys_PirateHat", "A toy Pirate Hat", new RequirementConfig[] {
                new RequirementConfig("RWc_Deer", 2, 0, true),
				new RequirementConfig("RWc_Bear", 2, 0, true),
				new RequirementConfig("RWc_Snake", 2, 0, true) }, "Not a real hat.", 0, "piece_workbench")

        };

        /// <summary>
        /// Always yields exactly one category: the trimmed tab read when the method is called,
        /// because every toy is placed in that same tab.
        /// </summary>
        public static IEnumerable<string> GetAllCategories()
        {
            return new string[] { GetConfiguredHammerTab() };
        }

        /// <summary>
        /// Call after InitConfig and after the bundle is loaded. The first complete call registers
        /// every catalogue entry, and later calls do nothing.
        /// </summary>
        public static void RegisterAllToys(AssetBundle bundle)
        {
            if (wasAlreadyRegistered)
            {
                return;
            }

            // Returns before the flag is set, so a null bundle does not block a later attempt with
            // a valid one.
            if (bundle == null)
            {
                Debug.LogError("[MellaVio] AssetBundle is null. Registration stopped.");
                return;
            }

            // Each catalogue entry increments exactly one counter, so the two always add up to
            // AllRegistrations.Count.
            int successCount = 0;
            int failCount = 0;

            // The loaded prefab is handed to the Configure method before the null check. When the
            // asset is absent that method receives null, and the warning below only reports it.
            GameObject boxMoveSoundPrefab = bundle.LoadAsset<GameObject>(BoxMoveSoundPrefabName);
            YellowBoxInteract.ConfigureRotationSound(boxMoveSoundPrefab);
            if (boxMoveSoundPrefab == null)
            {
                Debug.LogWarning("[MellaVio] Missing sound prefab in AssetBundle: " + BoxMoveSoundPrefabName);
            }

            GameObject rockingSoundPrefab = bundle.LoadAsset<GameObject>(RockingHorseSoundPrefabName);
            RockingHorseInteract.ConfigureRockingSound(rockingSoundPrefab);
            if (rockingSoundPrefab == null)
            {
                Debug.LogWarning("[MellaVio] Missing sound prefab in AssetBundle: " + RockingHorseSoundPrefabName);
            }

            GameObject robotBlueSoundPrefab = bundle.LoadAsset<GameObject>(RobotBlueSoundPrefabName);
            // The blue-robot, plane and train sounds all go to ToyTrainInteract, matching the
            // three prefabs RegisterToy flags as isTrainToy.
            ToyTrainInteract.ConfigureRobotSound(robotBlueSoundPrefab);
            if (robotBlueSoundPrefab == null)
            {
                Debug.LogWarning("[MellaVio] Missing sound prefab in AssetBundle: " + RobotBlueSoundPrefabName);
            }

            GameObject elephantSoundPrefab = bundle.LoadAsset<GameObject>(ElephantSoundPrefabName);
            // Both the elephant and egg sounds go to ElephantKeyInteract, the component
            // RegisterToy attaches to the two wind-up toys.
            ElephantKeyInteract.ConfigureElephantSound(elephantSoundPrefab);
            if (elephantSoundPrefab == null)
            {
                Debug.LogWarning("[MellaVio] Missing sound prefab in AssetBundle: " + ElephantSoundPrefabName);
            }

            GameObject eggSoundPrefab = bundle.LoadAsset<GameObject>(EggSoundPrefabName);
            ElephantKeyInteract.ConfigureEggSound(eggSoundPrefab);
            if (eggSoundPrefab == null)
            {
                Debug.LogWarning("[MellaVio] Missing sound prefab in AssetBundle: " + EggSoundPrefabName);
            }

            GameObject planeSoundPrefab = bundle.LoadAsset<GameObject>(PlaneSoundPrefabName);
            ToyTrainInteract.ConfigurePlaneSound(planeSoundPrefab);
            if (planeSoundPrefab == null)
            {
                Debug.LogWarning("[MellaVio] Missing sound prefab in AssetBundle: " + PlaneSoundPrefabName);
            }

            GameObject trainSoundPrefab = bundle.LoadAsset<GameObject>(TrainSoundPrefabName);
            ToyTrainInteract.ConfigureTrainSound(trainSoundPrefab);
            if (trainSoundPrefab == null)
            {
                Debug.LogWarning("[MellaVio] Missing sound prefab in AssetBundle: " + TrainSoundPrefabName);
            }

            // A failed toy does not stop the loop; it only raises failCount.
            foreach (ToyRegistration registration in AllRegistrations)
            {
                if (RegisterToy(bundle, registration)) successCount++;
                else failCount++;
            }

            // Set even when every toy failed, so no second pass runs afterwards.
            wasAlreadyRegistered = true;
            // With all 32 catalogue entries and two missing prefabs, this logs "Registered 30/32
            // toys. Failed: 2.".
            Debug.Log("[MellaVio] Registered " + successCount + "/" + AllRegistrations.Count + " toys. Failed: " + failCount + ".");
        }

        /// <summary>
        /// Returns true once the piece is handed to Jotunn, even when visibility config hides it.
        /// Returns false for an invalid registration, a prefab absent from the bundle, or no usable
        /// requirements.
        /// </summary>
        private static bool RegisterToy(AssetBundle bundle, ToyRegistration registration)
        {
            if (bundle == null || registration == null || string.IsNullOrWhiteSpace(registration.PrefabName))
            {
                return false;
            }

            GameObject prefab = bundle.LoadAsset<GameObject>(registration.PrefabName);
            if (prefab == null)
            {
                Debug.LogWarning("[MellaVio] Missing prefab in AssetBundle: " + registration.PrefabName);
                return false;
            }

            // Forces the GameObject name to the catalogue key, so the piece carries the same
            // string used for config keys and the icon lookup.
            prefab.name = registration.PrefabName;

            // Valheim pieces need a ZNetView to exist in the networked world, so one is added when
            // the bundle prefab lacks it. Any existing one is reused.
            ZNetView zNetView = prefab.GetComponent<ZNetView>();
            if (zNetView == null)
            {
                zNetView = prefab.AddComponent<ZNetView>();
            }

            // Persistent so placed toys are kept in the world save rather than being dropped as
            // transient objects.
            zNetView.m_persistent = true;
            zNetView.m_syncInitialScale = true;

            // An existing Piece is reused, but its name, description, placement, removal and
            // comfort fields are all overwritten from the registration.
            Piece piece = prefab.GetComponent<Piece>();
            if (piece == null)
            {
                piece = prefab.AddComponent<Piece>();
            }

            piece.m_name = registration.DisplayName;
            piece.m_description = registration.Description;
            piece.m_groundOnly = false;
            piece.m_canBeRemoved = true;
            // Reads the configured comfort clamped at zero; see GetConfiguredComfort.
            piece.m_comfort = GetConfiguredComfort(registration);
            // Must run after the Piece exists, because it replaces that Piece's place effects and
            // also adds or adjusts WearNTear.
            ApplyWoodPlacementAndRemovalEffects(piece, prefab);

            // Despite the name, both the rocking horse and the yo-yo get RockingHorseInteract;
            // names are compared ignoring case.
            bool isRockingHorse =
                string.Equals(registration.PrefabName, "RWtoys_Wooden_Horse", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registration.PrefabName, "RWtoys_yoyo", StringComparison.OrdinalIgnoreCase);

            // The component is added only when absent, so a prefab that already carries it keeps
            // its own instance and settings.
            if (isRockingHorse)
            {
                if (prefab.GetComponent<RockingHorseInteract>() == null)
                {
                    prefab.AddComponent<RockingHorseInteract>();
                }
            }

            // The egg and elephant share ElephantKeyInteract, which received both the elephant and
            // egg sounds earlier.
            bool isWindUpToy =
                string.Equals(registration.PrefabName, "RWtoys_Robot_Egg", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registration.PrefabName, "RWtoys_elephant", StringComparison.OrdinalIgnoreCase);

            // The blue robot, plane and train share ToyTrainInteract, which received the robot,
            // plane and train sounds earlier.
            bool isTrainToy =
                string.Equals(registration.PrefabName, "RWtoys_Robot_Blue", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registration.PrefabName, "RWtoys_Plane", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registration.PrefabName, "RWtoys_train", StringComparison.OrdinalIgnoreCase);

            if (isTrainToy)
            {
                if (prefab.GetComponent<ToyTrainInteract>() == null)
                {
                    prefab.AddComponent<ToyTrainInteract>();
                }
            }

            if (isWindUpToy)
            {
                if (prefab.GetComponent<ElephantKeyInteract>() == null)
                {
                    prefab.AddComponent<ElephantKeyInteract>();
                }
            }

            // All five letter boxes share YellowBoxInteract and the single box-move sound
            // configured at the start of RegisterAllToys.
            if (string.Equals(registration.PrefabName, "RWtoys_Yellow_Box", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registration.PrefabName, "RWtoys_Blue_Box", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registration.PrefabName, "RWtoys_Green_Box", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registration.PrefabName, "RWtoys_LightOrange_Box", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(registration.PrefabName, "RWtoys_Orange_Box", StringComparison.OrdinalIgnoreCase))
            {
                if (prefab.GetComponent<YellowBoxInteract>() == null)
                {
                    prefab.AddComponent<YellowBoxInteract>();
                }
            }

            // The icon is a Sprite asset with the same name as the prefab. When none is found, the
            // Piece keeps whatever icon the prefab already had.
            Sprite icon = bundle.LoadAsset<Sprite>(registration.PrefabName);
            if (icon != null)
            {
                piece.m_icon = icon;
            }
            else
            {
                Debug.LogWarning("[MellaVio] Icon not found for prefab: " + registration.PrefabName);
            }

            // An empty result means neither the configured nor the default cost is usable.
            // Registering then would give the Piece an invalid requirement list, so the toy is
            // skipped.
            var requirements = GetConfiguredRequirements(registration);
            if (requirements == null || requirements.Length == 0)
            {
                Debug.LogError("[MellaVio] No valid build requirements are available for " + registration.PrefabName + ". Toy registration skipped to prevent an invalid Piece requirement.");
                return false;
            }

            // Every toy goes into the Hammer piece table under the single configured tab; the
            // crafting station comes from the catalogue entry.
            PieceConfig pieceConfig = new PieceConfig();
            pieceConfig.PieceTable = "Hammer";
            pieceConfig.Category = GetConfiguredHammerTab();
            pieceConfig.CraftingStation = registration.CraftingStation;
            pieceConfig.Requirements = requirements;
            // A toy hidden by config is still added to PieceManager with Enabled false, and
            // RegisterToy still reports it as registered.
            pieceConfig.Enabled = IsToyEnabled(registration);

            PieceManager.Instance.AddPiece(new CustomPiece(prefab, true, pieceConfig));
            return true;
        }


        /// <summary>
        /// Replaces the piece's place-effect list and its WearNTear destroyed-effect list with
        /// vanilla wood effects looked up by prefab name. Existing entries in those lists are
        /// discarded, not merged.
        /// </summary>
        private static void ApplyWoodPlacementAndRemovalEffects(Piece piece, GameObject prefab)
        {
            // Each lookup needs ZNetScene.instance. Before the scene exists, all four are null and
            // both effect lists become empty arrays rather than null.
            GameObject placeWoodEffect = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_Place_wood") : null;
            GameObject buildWoodSfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_build_hammer_wood") : null;
            GameObject destroyWoodVfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("vfx_destroyed") : null;
            GameObject breakWoodSfx = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab("sfx_wood_break") : null;

            var placeEffects = new List<EffectList.EffectData>();

            if (placeWoodEffect != null)
            {
                placeEffects.Add(new EffectList.EffectData
                {
                    m_prefab = placeWoodEffect,
                    m_enabled = true
                });
            }

            if (buildWoodSfx != null)
            {
                placeEffects.Add(new EffectList.EffectData
                {
                    m_prefab = buildWoodSfx,
                    m_enabled = true
                });
            }

            // A new EffectList is assigned each time, so anything the prefab had configured for
            // placement is lost.
            piece.m_placeEffect = new EffectList
            {
                m_effectPrefabs = placeEffects.ToArray()
            };

            // WearNTear is added when missing so the piece can take damage and play a destroyed
            // effect.
            WearNTear wearNTear = prefab.GetComponent<WearNTear>();
            if (wearNTear == null)
            {
                wearNTear = prefab.AddComponent<WearNTear>();
            }
            // Raises health to at least 1000 without lowering it: a prefab at 400 becomes 1000,
            // one at 1500 stays 1500.
            wearNTear.m_health = Mathf.Max(wearNTear.m_health, 1000f);
            // Turns off wear from lacking a roof while leaving support-based wear on.
            wearNTear.m_noRoofWear = true;
            wearNTear.m_noSupportWear = false;

            var destroyEffects = new List<EffectList.EffectData>();

            if (destroyWoodVfx != null)
            {
                destroyEffects.Add(new EffectList.EffectData
                {
                    m_prefab = destroyWoodVfx,
                    m_enabled = true
                });
            }

            if (breakWoodSfx != null)
            {
                destroyEffects.Add(new EffectList.EffectData
                {
                    m_prefab = breakWoodSfx,
                    m_enabled = true
                });
            }

            wearNTear.m_destroyedEffect = new EffectList
            {
                m_effectPrefabs = destroyEffects.ToArray()
            };
        }

        /// <summary>
        /// An unbound or blank setting gives DefaultHammerTab; otherwise the value is trimmed, so "
        /// Toys " becomes "Toys".
        /// </summary>
        private static string GetConfiguredHammerTab()
        {
            string value = hammerTabConfig != null ? hammerTabConfig.Value : null;
            return string.IsNullOrWhiteSpace(value) ? DefaultHammerTab : value.Trim();
        }

        /// <summary>
        /// Only an explicit false in a bound visibility entry hides a toy. A bad registration, a
        /// missing key or a null entry all count as enabled.
        /// </summary>
        private static bool IsToyEnabled(ToyRegistration registration)
        {
            if (registration == null || string.IsNullOrWhiteSpace(registration.PrefabName))
            {
                return true;
            }

            ConfigEntry<bool> config;
            return !toyVisibilityConfigs.TryGetValue(registration.PrefabName, out config) || config == null || config.Value;
        }

        /// <summary>
        /// Result is never negative. A configured -3 gives 0, and with no bound entry the
        /// registration's own comfort is clamped the same way.
        /// </summary>
        private static int GetConfiguredComfort(ToyRegistration registration)
        {
            if (registration == null || string.IsNullOrWhiteSpace(registration.PrefabName))
            {
                return 0;
            }

            ConfigEntry<int> config;
            return toyComfortConfigs.TryGetValue(registration.PrefabName, out config) && config != null
                ? Math.Max(0, config.Value)
                : Math.Max(0, registration.Comfort);
        }

        /// <summary>
        /// Resolution order: missing defaults give an empty array, and no ModConfig gives the
        /// defaults unvalidated. Otherwise a bound Build Costs value that parses and whose items
        /// all exist is used. Failing that, the defaults are used if their items exist, and an
        /// empty array if not. This entry is bound here, during registration, in MellaVio.ModConfig
        /// rather than in the file passed to InitConfig.
        /// </summary>
        private static RequirementConfig[] GetConfiguredRequirements(ToyRegistration registration)
        {
            if (registration.Requirements == null)
            {
                return new RequirementConfig[0];
            }

            if (MellaVio.ModConfig == null)
            {
                return registration.Requirements;
            }

            // The default string mirrors the catalogue entry. A single deer requirement of 75
            // becomes "[RWc_Deer][75]", and three 8-item requirements become three pairs written
            // back to back.
            string defaultValue = FormatRequirements(registration.Requirements);
            ConfigEntry<string> configEntry = MellaVio.ModConfig.Bind(
                "Build Costs",
                registration.PrefabName,
                defaultValue,
                "Build cost format: [Valheim prefab name][amount]. Up to four requirements.");

            RequirementConfig[] parsedRequirements;
            // A parse failure and an unknown item both fall through to the same default-cost path
            // below, differing only in the warning text.
            if (TryParseRequirements(configEntry.Value, out parsedRequirements))
            {
                string missingItem;
                if (AreRequirementsAvailable(parsedRequirements, out missingItem)) return parsedRequirements;
                Debug.LogWarning("[MellaVio] Build cost for " + registration.PrefabName + " references a missing or invalid item prefab: " + missingItem + ". Using the default value: " + defaultValue);
            }
            else
            {
                Debug.LogWarning("[MellaVio] Invalid build cost for " + registration.PrefabName + ". Using the default value: " + defaultValue);
            }

            string missingDefaultItem;
            // The defaults are validated too. If even they name an item the game cannot find, the
            // toy gets an empty array and RegisterToy skips it.
            if (!AreRequirementsAvailable(registration.Requirements, out missingDefaultItem))
            {
                Debug.LogError("[MellaVio] Default build cost for " + registration.PrefabName + " references a missing or invalid item prefab: " + missingDefaultItem + ".");
                return new RequirementConfig[0];
            }

            return registration.Requirements;
        }

        private static bool AreRequirementsAvailable(RequirementConfig[] requirements, out string missingItem)
        {
            missingItem = null;
            if (requirements == null || requirements.Length == 0)
            {
                missingItem = "<none>";
                return false;
            }

            foreach (RequirementConfig requirement in requirements)
            {
                if (requirement == null || string.IsNullOrWhiteSpace(requirement.Item))
                {
                    missingItem = "<empty>";
                    return false;
                }

                // Looks the item up in Jotunn's PrefabManager first, then the game's ObjectDB,
                // then ZNetScene. The later two are consulted only when their instances exist.
                GameObject itemPrefab = PrefabManager.Instance.GetPrefab(requirement.Item);
                if (itemPrefab == null && ObjectDB.instance != null)
                {
                    itemPrefab = ObjectDB.instance.GetItemPrefab(requirement.Item);
                }
                if (itemPrefab == null && ZNetScene.instance != null)
                {
                    itemPrefab = ZNetScene.instance.GetPrefab(requirement.Item);
                }
                // Finding a prefab is not enough: it must carry an ItemDrop, so non-item prefabs
                // with a matching name are rejected.
                if (itemPrefab == null || itemPrefab.GetComponent<ItemDrop>() == null)
                {
                    missingItem = requirement.Item;
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Writes only Item and Amount, concatenated with no separator, in the same form
        /// TryParseRequirements reads back; an empty or null array gives an empty string.
        /// </summary>
        private static string FormatRequirements(RequirementConfig[] requirements)
        {
            if (requirements == null || requirements.Length == 0)
            {
                return string.Empty;
            }

            return string.Join(string.Empty, requirements.Select(requirement => "[" + requirement.Item + "][" + requirement.Amount + "]").ToArray());
        }

        /// <summary>
        /// Parses one or more "[item][amount]" pairs with optional whitespace around and between
        /// the brackets. For example, " [Wood][10] [Stone] [5]" gives Wood x10 and Stone x5. Any
        /// stray character, missing bracket, blank item, non-integer, zero, negative or overflowing
        /// amount rejects the whole string.
        /// </summary>
        private static bool TryParseRequirements(string value, out RequirementConfig[] requirements)
        {
            var parsedRequirements = new List<RequirementConfig>();
            // The out array is set to empty before any early return, so callers never receive
            // null.
            requirements = new RequirementConfig[0];
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            int index = 0;
            while (index < value.Length)
            {
                while (index < value.Length && char.IsWhiteSpace(value[index])) index++;
                // Trailing whitespace after the last pair ends the loop normally instead of being
                // read as a malformed pair.
                if (index >= value.Length) break;
                if (value[index] != '[') return false;

                // The item name runs to the first ']', so an item name cannot contain ']'; the
                // name is trimmed before use.
                int itemEnd = value.IndexOf(']', index + 1);
                if (itemEnd < 0) return false;
                string itemName = value.Substring(index + 1, itemEnd - index - 1).Trim();

                index = itemEnd + 1;
                while (index < value.Length && char.IsWhiteSpace(value[index])) index++;
                // Every item must be followed by an amount bracket. "[Wood]" alone, or
                // "[Wood]x[5]", fails here.
                if (index >= value.Length || value[index] != '[') return false;

                int amountEnd = value.IndexOf(']', index + 1);
                if (amountEnd < 0) return false;
                string amountText = value.Substring(index + 1, amountEnd - index - 1).Trim();

                int amount;
                // Up to four pairs are allowed: the check runs before the fifth Add, so a fifth
                // pair makes the whole string invalid rather than being dropped.
                if (string.IsNullOrWhiteSpace(itemName) || !int.TryParse(amountText, out amount) || amount <= 0 || parsedRequirements.Count >= 4) return false;

                // Parsed entries are built with the same trailing arguments, 0 and true, as the
                // catalogue's default requirements, since the text format stores only item and
                // amount.
                parsedRequirements.Add(new RequirementConfig(itemName, amount, 0, true));
                index = amountEnd + 1;
            }

            // A successful result therefore always holds between one and four requirements.
            if (parsedRequirements.Count == 0) return false;
            requirements = parsedRequirements.ToArray();
            return true;
        }
    }
}
