// Stand-in for Jotunn's CustomPiece, PieceConfig and RequirementConfig. Jotunn cannot be had here;
// this is written from the calls in this repository.
using Jotunn.Configs;
using UnityEngine;

namespace Jotunn.Entities
{
    public class CustomPiece
    {
        /// <summary>
        /// There are no mock references here to fix, so fixReference changes nothing.
        /// </summary>
        public CustomPiece(GameObject piecePrefab, bool fixReference, PieceConfig pieceConfig)
        {
            PiecePrefab = piecePrefab;
            Piece = piecePrefab.GetComponent<Piece>();
            Config = pieceConfig;
        }

        public GameObject PiecePrefab { get; }

        public Piece Piece { get; }

        public PieceConfig Config { get; }
    }
}

namespace Jotunn.Configs
{
    public class PieceConfig
    {
        public string PieceTable { get; set; }

        public string Category { get; set; }

        public string CraftingStation { get; set; }

        public RequirementConfig[] Requirements { get; set; } = new RequirementConfig[0];

        public bool Enabled { get; set; } = true;
    }

    public class RequirementConfig
    {
        public RequirementConfig(string item, int amount, int amountPerLevel, bool recover)
        {
            Item = item;
            Amount = amount;
            AmountPerLevel = amountPerLevel;
            Recover = recover;
        }

        public string Item { get; set; }

        public int Amount { get; set; }

        public int AmountPerLevel { get; set; }

        public bool Recover { get; set; }
    }
}
