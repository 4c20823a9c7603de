// The loader's and the game's part, which neither runs here: loads the plug-in as BepInEx does, sets
// up a small world, and builds toys as players do. The example's commands and the tests use it.
using System.Collections.Generic;
using System.Linq;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace MellaVio.Example
{
    public static class Host
    {
        public static readonly string[] CurrencyItems = { "RWc_Deer", "RWc_Wolf", "RWc_Bear", "RWc_Snake" };
        private static readonly string[] VanillaItems = { "Wood", "Stone", "Resin" };
        private static readonly string[] VanillaPrefabs = { "vfx_Place_wood", "sfx_build_hammer_wood", "vfx_destroyed", "sfx_wood_break" };
        private static readonly Dictionary<string, List<GameObject>> copies = new Dictionary<string, List<GameObject>>();

        public static GameObject PluginObject { get; private set; }

        public static Humanoid Player { get; private set; }

        /// <summary>
        /// Loads the plug-in, then sets up a world with the vanilla items, the given currency items
        /// and the vanilla effects, and tells Jotunn that the game's prefabs are registered.
        /// </summary>
        public static void Start(IEnumerable<string> currencyItems)
        {
            PluginObject = new GameObject("BepInEx_Manager");
            PluginObject.AddComponent<MellaVio>();

            Player = new GameObject("Player").AddComponent<Humanoid>();
            ObjectDB objectDB = new GameObject("_ObjectDB").AddComponent<ObjectDB>();
            objectDB.m_items.AddRange(VanillaItems.Select(CreateItem));
            foreach (string itemName in currencyItems)
            {
                PrefabManager.Instance.AddPrefab(CreateItem(itemName));
            }
            ZNetScene netScene = new GameObject("_NetScene").AddComponent<ZNetScene>();
            netScene.m_prefabs.AddRange(VanillaPrefabs.Select(prefabName => new GameObject(prefabName)));

            PrefabManager.Instance.RaiseOnPrefabsRegistered();
            // The plug-in registers once the ZNetScene is up; the cap ends the wait in a world
            // where no toy can be registered.
            while (!PieceManager.Instance.Pieces.Any() && Time.time < 1f)
            {
                FrameLoop.Run(Time.deltaTime);
            }
        }

        /// <summary>
        /// The hammer's enabled pieces in one tab, as its build menu lists them.
        /// </summary>
        public static IEnumerable<CustomPiece> MenuPieces(string tab)
        {
            return PieceManager.Instance.Pieces.Where(piece => piece.Config.PieceTable == "Hammer" && piece.Config.Category == tab && piece.Config.Enabled);
        }

        public static CustomPiece FindPiece(string prefabName)
        {
            return PieceManager.Instance.Categories.SelectMany(MenuPieces).FirstOrDefault(piece => piece.PiecePrefab.name == prefabName);
        }

        /// <summary>
        /// Every copy of a placed toy: the one placed first, then other players' copies.
        /// </summary>
        public static IList<GameObject> Copies(string prefabName)
        {
            List<GameObject> toyCopies;
            return copies.TryGetValue(prefabName, out toyCopies) ? toyCopies : new List<GameObject>();
        }

        /// <summary>
        /// Builds the toy from the menu as a player does, then runs one frame. Null when the menu
        /// has no such toy.
        /// </summary>
        public static GameObject Place(string prefabName)
        {
            CustomPiece piece = FindPiece(prefabName);
            if (piece == null)
            {
                return null;
            }

            copies[prefabName] = new List<GameObject>();
            return Build(piece);
        }

        /// <summary>
        /// Another player's copy of the placed toy, built on the same ZDO. Null when it is not
        /// placed.
        /// </summary>
        public static GameObject Visit(string prefabName)
        {
            GameObject placed = Copies(prefabName).FirstOrDefault();
            if (placed == null)
            {
                return null;
            }

            ZNetView.ZdoForNextCopy = placed.GetComponent<ZNetView>().GetZDO();
            return Build(FindPiece(prefabName));
        }

        /// <summary>
        /// What the player aims at on the latest copy: its interaction child when it has one, else
        /// the toy itself.
        /// </summary>
        public static Interactable Target(string prefabName)
        {
            GameObject toy = Copies(prefabName).LastOrDefault();
            if (toy == null)
            {
                return null;
            }

            foreach (Transform child in toy.transform)
            {
                Interactable interactionChild = child.GetComponent<Interactable>();
                if (interactionChild != null)
                {
                    return interactionChild;
                }
            }
            return toy.GetComponent<Interactable>();
        }

        /// <summary>
        /// The game quits: the plug-in's object is destroyed.
        /// </summary>
        public static void Quit()
        {
            UnityEngine.Object.Destroy(PluginObject);
        }

        private static GameObject CreateItem(string itemName)
        {
            GameObject item = new GameObject(itemName);
            item.AddComponent<ItemDrop>();
            return item;
        }

        private static GameObject Build(CustomPiece piece)
        {
            GameObject toy = UnityEngine.Object.Instantiate(piece.PiecePrefab, Vector3.zero, Quaternion.identity);
            copies[piece.PiecePrefab.name].Add(toy);
            FrameLoop.Run(Time.deltaTime);
            return toy;
        }
    }
}
