// Stand-in for Jotunn's PrefabManager and PieceManager. Jotunn cannot be had here; this is written
// from the calls in this repository. PieceManager keeps the build menu's tabs and pieces.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        private readonly Dictionary<string, GameObject> prefabs = new Dictionary<string, GameObject>();

        public static PrefabManager Instance { get; } = new PrefabManager();

        public static event Action OnPrefabsRegistered;

        /// <summary>
        /// Registers a mod's prefab, such as another mod's item, under its name.
        /// </summary>
        public void AddPrefab(GameObject prefab)
        {
            prefabs[prefab.name] = prefab;
        }

        public GameObject GetPrefab(string name)
        {
            GameObject prefab;
            return prefabs.TryGetValue(name, out prefab) ? prefab : null;
        }

        /// <summary>
        /// The host calls this once the game's ZNetScene holds its prefabs.
        /// </summary>
        public void RaiseOnPrefabsRegistered()
        {
            OnPrefabsRegistered?.Invoke();
        }
    }

    public class PieceManager
    {
        public static PieceManager Instance { get; } = new PieceManager();

        /// <summary>
        /// The hammer's build-menu tabs, in the order they were added.
        /// </summary>
        public List<string> Categories { get; } = new List<string>();

        public List<CustomPiece> Pieces { get; } = new List<CustomPiece>();

        public void AddPieceCategory(string name)
        {
            if (!Categories.Contains(name))
            {
                Categories.Add(name);
            }
        }

        /// <summary>
        /// The piece goes to the table and tab that its config names.
        /// </summary>
        public void AddPiece(CustomPiece customPiece)
        {
            Pieces.Add(customPiece);
        }
    }
}
