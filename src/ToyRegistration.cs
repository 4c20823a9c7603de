/*
 * Holds the data for one buildable toy: prefab and display names, Jotunn requirements,
 * description, comfort and crafting station. The constructor defaults to zero comfort and
 * piece_workbench when the last two are omitted.
 */
using Jotunn.Configs;

namespace MellaVio
{
    public class ToyRegistration
    {
        public string PrefabName;
        public string DisplayName;
        public RequirementConfig[] Requirements;
        public string Description;
        public int Comfort;
        public string CraftingStation;

        public ToyRegistration(
            string prefab,
            string display,
            RequirementConfig[] reqs,
            string desc,
            int comfort = 0,
            string craftingStation = "piece_workbench")
        {
            PrefabName = prefab;
            DisplayName = display;
            Requirements = reqs;
            Description = desc;
            Comfort = comfort;
            CraftingStation = craftingStation;
        }
    }
}
