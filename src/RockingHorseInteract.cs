/*
 * Lets a player rock a placed piece by swinging a child pivot for five seconds with a fading
 * amplitude. The swing is kept in sync over the network through a registered RPC. The horse
 * component finds the pivot and stores its rest rotation in Awake. Once the network view is valid,
 * Update adds a child box collider whose proxy passes hover and interact calls back to the horse.
 * Interact starts the swing locally and broadcasts the RPC; the handler skips a restart within 0.1
 * seconds of the last one, so the clicking client does not swing twice. Each swing can also spawn
 * a one-shot sound from a shared prefab.
 */
using System;
using UnityEngine;

namespace MellaVio
{
    /// <summary>
    /// Awake reads Piece and ZNetView with GetComponent on this same object, so both must sit
    /// beside this component for hover names and networking to work.
    /// </summary>
    [DisallowMultipleComponent]
    public class RockingHorseInteract : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Interact broadcasts under this name and Awake registers it, so both sides must use the
        /// same string for remote clients to swing.
        /// </summary>
        private const string RockRpcName = "MellaVio_RockHorse";
        private const string InteractionObjectName = "RockingHorseInteraction";
        /// <summary>
        /// Shared by every instance and set through ConfigureRockingSound; while it is null, swings
        /// are silent.
        /// </summary>
        private static GameObject rockingSoundPrefab;

        private Piece piece;
        private ZNetView networkView;
        private Transform rockingPivot;
        /// <summary>
        /// Each frame's swing angle is applied on top of this rotation, and StartRocking and
        /// StopRocking snap back to it.
        /// </summary>
        private Quaternion restLocalRotation;
        private float elapsed;
        /// <summary>
        /// Becomes true once a proxy collider has been found or built, which ends the retries from
        /// Update.
        /// </summary>
        private bool interactionReady;
        private bool isRocking;
        private bool isYoyo;

        public static void ConfigureRockingSound(GameObject soundPrefab)
        {
            rockingSoundPrefab = soundPrefab;
        }

        private void Awake()
        {
            piece = GetComponent<Piece>();
            networkView = GetComponent<ZNetView>();
            // This only changes the hover verb to Wiggle; the motion is the same.
            isYoyo = name.StartsWith("RWtoys_yoyo", StringComparison.OrdinalIgnoreCase);
            // The search is recursive and case-insensitive. Without a pivot, Interact returns
            // false and nothing ever swings.
            rockingPivot = FindDeepChild(transform, "RockingPivot");
            if (rockingPivot != null)
            {
                restLocalRotation = rockingPivot.localRotation;
            }
            else
            {
                Debug.LogWarning($"[MellaVio] RockingPivot was not found on: {name}");
            }

            if (networkView != null)
            {
                networkView.Register(RockRpcName, RpcRockHorse);
            }
        }

        private void Update()
        {
            // Retried every frame because the network view may not be valid yet on the first
            // frames after spawning.
            if (!interactionReady)
            {
                TryCreateInteractionTarget();
            }

            if (!isRocking || rockingPivot == null)
            {
                return;
            }

            // The swing decays over 5 seconds. A small ramp at the start keeps
            // the first movement soft instead of snapping into the animation.
            elapsed += Time.deltaTime;
            // StopRocking also snaps the pivot back to rest, so the last small angle does not
            // linger.
            if (elapsed >= 5f)
            {
                StopRocking();
                return;
            }

            float decay = Mathf.Clamp01(elapsed / 5f);
            float rampIn = Mathf.Clamp01(elapsed / 0.2f);
            float amplitude = 1f - decay;
            // The swing runs at 0.8 Hz with an 8 degree peak. At elapsed 0.3125 (a quarter
            // period), the sine is 1, rampIn is 1 and amplitude is 1 - 0.0625 = 0.9375, which
            // gives 7.5 degrees.
            float angle = Mathf.Sin(elapsed * Mathf.PI * 2f * 0.8f) * 8f * rampIn * amplitude;
            // The extra rotation is multiplied after the rest rotation, so the tilt is about the
            // pivot's own local z axis.
            rockingPivot.localRotation = restLocalRotation * Quaternion.AngleAxis(angle, Vector3.forward);
        }


        private void TryCreateInteractionTarget()
        {
            if (networkView == null || !networkView.IsValid())
            {
                return;
            }

            // A child with this name is reused and given a proxy if it lacks one, so no second
            // collider is added.
            Transform existing = transform.Find(InteractionObjectName);
            if (existing != null)
            {
                RockingHorseInteractionProxy existingProxy = existing.GetComponent<RockingHorseInteractionProxy>();
                if (existingProxy == null)
                {
                    existingProxy = existing.gameObject.AddComponent<RockingHorseInteractionProxy>();
                }

                existingProxy.Configure(this);
                interactionReady = true;
                return;
            }

            GameObject interactionObject = new GameObject(InteractionObjectName);
            interactionObject.transform.SetParent(transform, false);
            // NameToLayer returns -1 for unknown names, so the layer falls back from
            // piece_nonsolid to piece, then to this object's own layer.
            int interactionLayer = LayerMask.NameToLayer("piece_nonsolid");
            if (interactionLayer < 0)
            {
                interactionLayer = LayerMask.NameToLayer("piece");
            }
            interactionObject.layer = interactionLayer >= 0 ? interactionLayer : gameObject.layer;

            BoxCollider interactionCollider = interactionObject.AddComponent<BoxCollider>();
            interactionCollider.isTrigger = false;
            ApplyInteractionBounds(interactionCollider);

            RockingHorseInteractionProxy proxy = interactionObject.AddComponent<RockingHorseInteractionProxy>();
            proxy.Configure(this);
            interactionReady = true;
        }

        private void ApplyInteractionBounds(BoxCollider interactionCollider)
        {
            if (interactionCollider == null)
            {
                return;
            }

            // Inactive renderers are included, and only the pivot's renderers are used when a
            // pivot exists.
            Renderer[] renderers = rockingPivot != null
                ? rockingPivot.GetComponentsInChildren<Renderer>(true)
                : GetComponentsInChildren<Renderer>(true);

            bool hasMin = false;
            Vector3 min = Vector3.zero;
            Vector3 max = Vector3.zero;

            for (int i = 0; i < renderers.Length; i++)
            {
                Renderer renderer = renderers[i];
                if (renderer == null)
                {
                    continue;
                }

                Bounds bounds = renderer.bounds;
                // The eight corners of each world-space bounds box are moved into this object's
                // local space, and the collider is the local box around all of them. This keeps
                // the box aligned with the piece when it is placed rotated.
                for (int xSign = -1; xSign <= 1; xSign += 2)
                {
                    for (int ySign = -1; ySign <= 1; ySign += 2)
                    {
                        for (int zSign = -1; zSign <= 1; zSign += 2)
                        {
                            Vector3 world = bounds.center + Vector3.Scale(
                                bounds.extents,
                                new Vector3(xSign, ySign, zSign));
                            Vector3 local = transform.InverseTransformPoint(world);
                            if (!hasMin)
                            {
                                min = local;
                                max = local;
                                hasMin = true;
                            }
                            else
                            {
                                min = Vector3.Min(min, local);
                                max = Vector3.Max(max, local);
                            }
                        }
                    }
                }
            }

            // With no renderers, a 2 m cube is used, centred 1 m up so its bottom sits at the
            // local origin.
            if (!hasMin)
            {
                interactionCollider.center = new Vector3(0f, 1f, 0f);
                interactionCollider.size = new Vector3(2f, 2f, 2f);
                return;
            }

            interactionCollider.center = (min + max) * 0.5f;
            // Adds 0.1 of padding on each side. For min (-0.5, 0, -0.3) and max (0.5, 1.2, 0.3),
            // the centre is (0, 0.6, 0) and the size is (1.2, 1.4, 0.8).
            interactionCollider.size = (max - min) + new Vector3(0.2f, 0.2f, 0.2f);
        }

        private void OnDisable()
        {
            // Disabling mid-swing puts the pivot back at rest rather than leaving it tilted.
            StopRocking();
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // A held key is rejected so holding E does not restart the swing every frame.
            if (hold || rockingPivot == null)
            {
                return false;
            }

            // Starting locally first sets lastStartTime, so if the broadcast also reaches this
            // client, RpcRockHorse skips that echo.
            StartRocking();
            if (networkView != null && networkView.IsValid())
            {
                networkView.InvokeRPC(ZNetView.Everybody, RockRpcName);
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            return GetHoverName() + (isYoyo ? "\n[<color=yellow><b>E</b></color>] Wiggle" : "\n[<color=yellow><b>E</b></color>] Rock");
        }

        public string GetHoverName()
        {
            // Falls back to a fixed name when there is no Piece or its name is blank.
            return piece != null && !string.IsNullOrWhiteSpace(piece.m_name)
                ? piece.m_name
                : "Wooden Rocking Horse";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Starts far in the past so the first RPC is never suppressed.
        /// </summary>
        private float lastStartTime = -100f;

        private void RpcRockHorse(long sender)
        {
            // Avoid double-swing when the player who click locally also receives the 
            // broadcast RPC from the server.
            if (Time.time - lastStartTime > 0.1f)
            {
                // A start more than 0.1 s after the last one restarts from rest and cuts the
                // current swing short.
                StartRocking();
            }
        }
        private void StartRocking()
        {
            if (rockingPivot == null)
            {
                return;
            }

            // Resets the pivot first so a restart during a swing begins from zero angle.
            rockingPivot.localRotation = restLocalRotation;
            elapsed = 0f;
            lastStartTime = Time.time;
            isRocking = true;
            PlayRockingSound();
        }

        private void PlayRockingSound()
        {
            if (rockingSoundPrefab == null || rockingPivot == null)
            {
                return;
            }

            // Each swing spawns its own instance at the pivot, so quick restarts can overlap
            // sounds.
            GameObject instance = UnityEngine.Object.Instantiate(rockingSoundPrefab, rockingPivot.position, Quaternion.identity);
            AudioSource source = instance.GetComponent<AudioSource>();
            if (source != null)
            {
                // Stopping and replaying makes the clip play once, whatever play-on-awake and loop
                // settings the prefab has.
                source.Stop();
                source.playOnAwake = false;
                source.loop = false;
                source.Play();
                // The instance is destroyed 0.1 s after the clip ends, or after 6 s when there is
                // no clip.
                UnityEngine.Object.Destroy(instance, source.clip != null ? source.clip.length + 0.1f : 6f);
            }
            else
            {
                UnityEngine.Object.Destroy(instance, 6f);
            }
        }

        private void StopRocking()
        {
            if (rockingPivot != null)
            {
                rockingPivot.localRotation = restLocalRotation;
            }

            elapsed = 0f;
            isRocking = false;
        }

        /// <summary>
        /// Searches depth-first and returns the first match in pre-order. The parent's own name is
        /// never compared.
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
    /// Sits on the generated collider child so the hover raycast can find it, and passes every
    /// hover and interact call up to the horse. It returns false or an empty string while it is
    /// unlinked.
    /// </summary>
    [DisallowMultipleComponent]
    public class RockingHorseInteractionProxy : MonoBehaviour, Hoverable, Interactable
    {
        private RockingHorseInteract rockingHorse;

        private void Awake()
        {
            // AddComponent runs Awake at once, before Configure is called, so this parent lookup
            // covers proxies that are never configured; Configure then replaces the result.
            if (rockingHorse == null)
            {
                rockingHorse = GetComponentInParent<RockingHorseInteract>();
            }
        }

        public void Configure(RockingHorseInteract target)
        {
            rockingHorse = target;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return rockingHorse != null && rockingHorse.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return rockingHorse != null && rockingHorse.UseItem(user, item);
        }

        public string GetHoverText()
        {
            return rockingHorse != null ? rockingHorse.GetHoverText() : string.Empty;
        }

        public string GetHoverName()
        {
            return rockingHorse != null ? rockingHorse.GetHoverName() : string.Empty;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
