/*
 * Turns a placed box through eight orientations, one step per interaction, and keeps the current
 * step in the piece's networked ZDO so clients show the same pose. Interact sends an RPC, and its
 * handler reads the stored step, advances it modulo 8, writes it back and applies it at once. Each
 * frame, UpdateNetworkState rereads the step only when the ZDO's data revision changes. On the
 * first read it snaps to that step; after that, a new step starts a half-second eased rotation
 * that UpdateRotation advances. As with the toy train, a child collider with a forwarding proxy is
 * created once the network view is valid.
 */
using System;
using UnityEngine;

namespace MellaVio
{
    [DisallowMultipleComponent]
    public class YellowBoxInteract : MonoBehaviour, Hoverable, Interactable
    {
        private const string AdvanceRpcName = "MellaVio_AdvanceYellowBox";
        private const string InteractionObjectName = "YellowBoxInteraction";
        private const string StateKey = "MellaVio_YellowBoxState";
        /// <summary>
        /// Steps 0 to 4 turn about the local up axis and steps 5 to 7 about the local right axis;
        /// see GetRotationForState.
        /// </summary>
        private const int StateCount = 8;
        /// <summary>
        /// Seconds per animated step, and also the minimum gap between handled advance RPCs.
        /// </summary>
        private const float RotationDuration = 0.5f;

        private Piece piece;
        private ZNetView networkView;
        private Transform boxPivot;
        /// <summary>
        /// Captured once in Awake. Every step's rotation is built from it, not from the current
        /// pose.
        /// </summary>
        private Quaternion initialLocalRotation;
        private Quaternion rotationStart;
        private Quaternion rotationTarget;
        private float rotationTime;
        /// <summary>
        /// Starts far in the past so the first advance RPC is never throttled.
        /// </summary>
        private float lastAdvanceTime = -100f;
        /// <summary>
        /// Compared with the ZDO's DataRevision so frames with no change to the networked data are
        /// skipped.
        /// </summary>
        private uint lastDataRevision = uint.MaxValue;
        private int currentState;
        private bool interactionReady;
        /// <summary>
        /// False until the first synced read, which snaps the pose without animation.
        /// </summary>
        private bool networkStateReady;
        private bool isRotating;

        /// <summary>
        /// Shared by every instance; while it is null, steps play no sound.
        /// </summary>
        private static GameObject rotationSoundPrefab;

        public static void ConfigureRotationSound(GameObject soundPrefab)
        {
            rotationSoundPrefab = soundPrefab;
        }

        private void Awake()
        {
            piece = GetComponent<Piece>();
            networkView = GetComponent<ZNetView>();

            Transform trackCenter = FindDeepChild(transform, "TrackCenter");
            // Only a child named pivot under TrackCenter is animated; without it, the box never
            // reads state or rotates.
            boxPivot = trackCenter != null ? FindDeepChild(trackCenter, "pivot") : null;
            if (boxPivot != null)
            {
                initialLocalRotation = boxPivot.localRotation;
            }
            else
            {
                Debug.LogWarning("[MellaVio] TrackCenter/pivot was not found on: " + name);
            }

            if (networkView != null)
            {
                // Registered on each instance so the advance RPC can be handled wherever it is
                // delivered.
                networkView.Register(AdvanceRpcName, RpcAdvanceState);
            }
        }

        private void Update()
        {
            if (!interactionReady)
            {
                TryCreateInteractionTarget();
            }

            // Network state is applied before the animation, so a change seen this frame starts
            // moving in the same frame.
            UpdateNetworkState();
            UpdateRotation();
        }

        private void TryCreateInteractionTarget()
        {
            if (networkView == null || !networkView.IsValid())
            {
                return;
            }

            Transform existing = transform.Find(InteractionObjectName);
            if (existing != null)
            {
                YellowBoxInteractionProxy existingProxy = existing.GetComponent<YellowBoxInteractionProxy>();
                if (existingProxy == null)
                {
                    existingProxy = existing.gameObject.AddComponent<YellowBoxInteractionProxy>();
                }
                existingProxy.Configure(this);
                interactionReady = true;
                return;
            }

            GameObject interactionObject = new GameObject(InteractionObjectName);
            interactionObject.transform.SetParent(transform, false);
            int interactionLayer = LayerMask.NameToLayer("piece_nonsolid");
            if (interactionLayer < 0)
            {
                interactionLayer = LayerMask.NameToLayer("piece");
            }
            interactionObject.layer = interactionLayer >= 0 ? interactionLayer : gameObject.layer;

            BoxCollider interactionCollider = interactionObject.AddComponent<BoxCollider>();
            interactionCollider.isTrigger = false;
            ApplyInteractionBounds(interactionCollider);

            YellowBoxInteractionProxy proxy = interactionObject.AddComponent<YellowBoxInteractionProxy>();
            proxy.Configure(this);
            interactionReady = true;
        }

        private void ApplyInteractionBounds(BoxCollider interactionCollider)
        {
            if (interactionCollider == null)
            {
                return;
            }

            // Bounds come from the pivot's renderers when the pivot exists, otherwise from all
            // renderers. The corners are still expressed in the root's local space.
            Renderer[] renderers = boxPivot != null ? boxPivot.GetComponentsInChildren<Renderer>(true) : GetComponentsInChildren<Renderer>(true);
            bool hasBounds = false;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;

            for (int rendererIndex = 0; rendererIndex < renderers.Length; rendererIndex++)
            {
                Renderer renderer = renderers[rendererIndex];
                if (renderer == null)
                {
                    continue;
                }

                Bounds bounds = renderer.bounds;
                for (int xSign = -1; xSign <= 1; xSign += 2)
                {
                    for (int ySign = -1; ySign <= 1; ySign += 2)
                    {
                        for (int zSign = -1; zSign <= 1; zSign += 2)
                        {
                            Vector3 worldCorner = bounds.center + Vector3.Scale(bounds.extents, new Vector3(xSign, ySign, zSign));
                            Vector3 localCorner = transform.InverseTransformPoint(worldCorner);
                            if (!hasBounds)
                            {
                                min = localCorner;
                                max = localCorner;
                                hasBounds = true;
                            }
                            else
                            {
                                min = Vector3.Min(min, localCorner);
                                max = Vector3.Max(max, localCorner);
                            }
                        }
                    }
                }
            }

            if (!hasBounds)
            {
                interactionCollider.center = new Vector3(0f, 0.5f, 0f);
                // With no renderers, a 2-unit fallback cube is centered 0.5 above the local
                // origin.
                interactionCollider.size = new Vector3(2f, 2f, 2f);
                return;
            }

            interactionCollider.center = (min + max) * 0.5f;
            // Adds 0.1 of padding on every side.
            interactionCollider.size = max - min + new Vector3(0.2f, 0.2f, 0.2f);
        }

        private void UpdateNetworkState()
        {
            // Returns until the network object and the pivot are both available, so no state is
            // read before then.
            if (networkView == null || !networkView.IsValid() || networkView.GetZDO() == null || boxPivot == null)
            {
                return;
            }

            uint dataRevision = networkView.GetZDO().DataRevision;
            // Fast path for when nothing has changed since the last read.
            if (networkStateReady && lastDataRevision == dataRevision)
            {
                return;
            }

            lastDataRevision = dataRevision;
            // A missing key reads as 0, and out-of-range values are clamped to 0 through 7.
            int syncedState = Mathf.Clamp(networkView.GetZDO().GetInt(StateKey, 0), 0, StateCount - 1);
            if (!networkStateReady)
            {
                // The first read sets the pose directly, so an already-rotated box does not
                // animate on load.
                currentState = syncedState;
                boxPivot.localRotation = GetRotationForState(syncedState);
                networkStateReady = true;
                return;
            }

            // Only a different step animates, starting from whatever pose the pivot has now.
            if (syncedState != currentState)
            {
                BeginRotation(syncedState);
            }
        }

        private void UpdateRotation()
        {
            if (!isRotating || boxPivot == null)
            {
                return;
            }

            // SmoothStep eases the blend in and out, and the final frame assigns the exact target.
            rotationTime = Mathf.Min(rotationTime + Time.deltaTime, RotationDuration);
            float blend = Mathf.SmoothStep(0f, 1f, rotationTime / RotationDuration);
            boxPivot.localRotation = Quaternion.Slerp(rotationStart, rotationTarget, blend);

            if (rotationTime >= RotationDuration)
            {
                boxPivot.localRotation = rotationTarget;
                isRotating = false;
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Refused while a step is animating, which together with the RPC throttle limits rapid
            // presses.
            if (hold || boxPivot == null || isRotating || networkView == null || !networkView.IsValid() || networkView.GetZDO() == null)
            {
                return false;
            }

            // Sent without an explicit target. Other clients learn of the new step through the ZDO
            // revision check, not through this call.
            networkView.InvokeRPC(AdvanceRpcName);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            if (isRotating)
            {
                return GetHoverName() + "\nBox is rotating";
            }

            return GetHoverName() + "\n[<color=yellow><b>E</b></color>] Rotate";
        }

        public string GetHoverName()
        {
            // Falls back to a fixed name when the Piece component is absent or its name is blank.
            return piece != null && !string.IsNullOrWhiteSpace(piece.m_name) ? piece.m_name : "A/B/C/D/E/F YELLOW BOX";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private void RpcAdvanceState(long sender)
        {
            if (networkView == null || !networkView.IsValid() || networkView.GetZDO() == null)
            {
                return;
            }

            // Advance RPCs arriving within 0.5 seconds of the last handled one on this instance
            // are dropped.
            if (Time.time - lastAdvanceTime < RotationDuration)
            {
                return;
            }

            // Example: a stored 7 gives (7 + 1) % 8 = 0, wrapping back to the first step.
            int nextState = (Mathf.Clamp(networkView.GetZDO().GetInt(StateKey, 0), 0, StateCount - 1) + 1) % StateCount;
            lastAdvanceTime = Time.time;
            networkView.GetZDO().Set(StateKey, nextState);
            // Applies the new value right away on this instance instead of waiting for the next
            // Update.
            UpdateNetworkState();
        }

        private void BeginRotation(int state)
        {
            if (boxPivot == null)
            {
                return;
            }

            // Clamps the step to 0 through 7 before building the target rotation.
            currentState = Mathf.Clamp(state, 0, StateCount - 1);
            rotationStart = boxPivot.localRotation;
            rotationTarget = GetRotationForState(currentState);
            rotationTime = 0f;
            isRotating = true;
            PlayRotationSound();
        }

        private void PlayRotationSound()
        {
            if (rotationSoundPrefab == null || boxPivot == null)
            {
                return;
            }

            GameObject soundObject = Instantiate(rotationSoundPrefab, boxPivot.position, Quaternion.identity);
            AudioSource source = soundObject.GetComponent<AudioSource>();
            if (source != null)
            {
                // Plays once, and the object is destroyed 0.1 seconds after the clip ends, or
                // after 2 seconds without a clip.
                source.loop = false;
                source.Play();
                Destroy(soundObject, source.clip != null ? source.clip.length + 0.1f : 2f);
            }
            else
            {
                Destroy(soundObject, 2f);
            }
        }

        /// <summary>
        /// Example: state 2 is 180 degrees about up, and state 6 is (6 − 4) × 90 = 180 degrees
        /// about right, both applied after the initial rotation; state 4 is a 360-degree turn about
        /// up.
        /// </summary>
        private Quaternion GetRotationForState(int state)
        {
            if (state <= 4)
            {
                return initialLocalRotation * Quaternion.AngleAxis(state * 90f, Vector3.up);
            }

            return initialLocalRotation * Quaternion.AngleAxis((state - 4) * 90f, Vector3.right);
        }

        /// <summary>
        /// Depth-first, case-insensitive search: each child is tested and then its subtree, and the
        /// first match wins.
        /// </summary>
        private static Transform FindDeepChild(Transform parent, string childName)
        {
            if (parent == null)
            {
                return null;
            }

            foreach (Transform child in parent)
            {
                if (string.Equals(child.name, childName, StringComparison.OrdinalIgnoreCase))
                {
                    return child;
                }

                Transform found = FindDeepChild(child, childName);
                if (found != null)
                {
                    return found;
                }
            }

            return null;
        }
    }

    /// <summary>
    /// Sits on the generated interaction child and forwards every call to the linked
    /// YellowBoxInteract. With no link it returns false, an empty string or zero.
    /// </summary>
    [DisallowMultipleComponent]
    public class YellowBoxInteractionProxy : MonoBehaviour, Hoverable, Interactable
    {
        private YellowBoxInteract yellowBox;

        private void Awake()
        {
            if (yellowBox == null)
            {
                // Falls back to the nearest YellowBoxInteract above it when nothing has been
                // configured yet; Configure replaces this.
                yellowBox = GetComponentInParent<YellowBoxInteract>();
            }
        }

        public void Configure(YellowBoxInteract target)
        {
            yellowBox = target;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return yellowBox != null && yellowBox.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return yellowBox != null && yellowBox.UseItem(user, item);
        }

        public string GetHoverText()
        {
            return yellowBox != null ? yellowBox.GetHoverText() : string.Empty;
        }

        public string GetHoverName()
        {
            return yellowBox != null ? yellowBox.GetHoverName() : string.Empty;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
