// Stand-in for the game's interaction types: what a player aims at and presses E on, and the
// player and items that are handed in. The game cannot be had here; this is written from the calls
// in this repository.
using UnityEngine;

public interface Hoverable
{
    string GetHoverText();

    string GetHoverName();
}

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);

    bool UseItem(Humanoid user, ItemDrop.ItemData item);
}

public class Humanoid : MonoBehaviour
{
}

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}
