/*
 * Sits on the generated collider child and hands each hover and interact call to the toy it was
 * given, returning false, empty text or zero when it has no target.
 */
using UnityEngine;

namespace MellaVio
{
    [DisallowMultipleComponent]
    public class ElephantKeyInteractionProxy : MonoBehaviour, Hoverable, Interactable
    {
        private ElephantKeyInteract elephantKey;

        private void Awake()
        {
            // Awake runs inside AddComponent, before Configure, so the parent lookup fills the
            // field first and Configure then replaces it.
            if (elephantKey == null)
            {
                elephantKey = GetComponentInParent<ElephantKeyInteract>();
            }
        }

        public void Configure(ElephantKeyInteract target)
        {
            elephantKey = target;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return elephantKey != null && elephantKey.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return elephantKey != null && elephantKey.UseItem(user, item);
        }

        public string GetHoverText()
        {
            return elephantKey != null ? elephantKey.GetHoverText() : string.Empty;
        }

        public string GetHoverName()
        {
            return elephantKey != null ? elephantKey.GetHoverName() : string.Empty;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
