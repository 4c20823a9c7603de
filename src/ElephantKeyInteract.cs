/*
 * Makes a placed toy's key turn once around and its bulb cycle through rainbow colours after an
 * interaction, and repeats the start on the other peers through a networked call. Awake finds the
 * key transform under TrackCenter and records its rest rotation. It also snapshots the bulb's
 * materials and lights and registers the RPC. Update later builds a child collider carrying a
 * proxy that forwards hover and interact calls here. Interact starts the turn locally and then
 * broadcasts it. Each Update advances the angle and the bulb until a full turn, when StopKey puts
 * rotation, materials and lights back to their recorded values.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaVio
{
    [DisallowMultipleComponent]
    public class ElephantKeyInteract : MonoBehaviour, Hoverable, Interactable
    {
        /// <summary>
        /// Must be the same string in Register (Awake) and InvokeRPC (Interact), and on every peer,
        /// or the broadcast start is not received.
        /// </summary>
        private const string KeyRpcName = "MellaVio_TurnElephantKey";
        /// <summary>
        /// TryCreateInteractionTarget first looks for a child with this name, so an existing one is
        /// reused rather than duplicated.
        /// </summary>
        private const string InteractionObjectName = "ElephantKeyInteraction";
        /// <summary>
        /// At 18 degrees per second a full 360-degree turn takes 20 seconds.
        /// </summary>
        private const float DegreesPerSecond = 18f;
        private const float FullTurn = 360f;
        /// <summary>
        /// The hue wraps once every 1 / 0.12 ≈ 8.3 seconds of turning.
        /// </summary>
        private const float RainbowCyclesPerSecond = 0.12f;
        /// <summary>
        /// One dim-bright-dim blink lasts 1 / 0.35 ≈ 2.86 seconds.
        /// </summary>
        private const float BlinkCyclesPerSecond = 0.35f;
        private const float EmissionIntensity = 1.5f;
        private const float DefaultLightRange = 3f;
        private const float DefaultLightIntensity = 1.8f;
        /// <summary>
        /// Shared by every toy and set through the Configure methods; while null, no sound is
        /// spawned.
        /// </summary>
        private static GameObject elephantSoundPrefab;
        private static GameObject eggSoundPrefab;

        public static void ConfigureElephantSound(GameObject soundPrefab)
        {
            elephantSoundPrefab = soundPrefab;
        }

        public static void ConfigureEggSound(GameObject soundPrefab)
        {
            eggSoundPrefab = soundPrefab;
        }

        private Piece piece;
        private ZNetView networkView;
        private Transform keyPivot;
        /// <summary>
        /// Captured in Awake. Start, stop and every frame's rotation are built from it, so the turn
        /// is absolute from rest and does not accumulate.
        /// </summary>
        private Quaternion restLocalRotation;
        private Vector3 rotationAxis = Vector3.forward;
        /// <summary>
        /// Stays between 0 and 360 because Update clamps it.
        /// </summary>
        private float degreesTravelled;
        private float bulbElapsed;
        /// <summary>
        /// Starts far in the past so the first RPC passes the 0.1-second guard even when Time.time
        /// is near zero.
        /// </summary>
        private float lastStartTime = -100f;
        /// <summary>
        /// False until the proxy collider exists; Update retries every frame until the network view
        /// is valid.
        /// </summary>
        private bool interactionReady;
        private bool isMoving;
        /// <summary>
        /// Empty arrays rather than null, so the loops in UpdateRainbowBulb, RestoreBulb and
        /// OnDestroy work when no bulb is found.
        /// </summary>
        private BulbMaterialState[] bulbMaterials = new BulbMaterialState[0];
        private BulbLightState[] bulbLights = new BulbLightState[0];

        /// <summary>
        /// Per-material snapshot. ColorProperty stays null when the material has neither _Color nor
        /// _BaseColor, and then only emission is animated.
        /// </summary>
        private sealed class BulbMaterialState
        {
            public Material Material;
            public string ColorProperty;
            public Color OriginalColor;
            public bool HasEmission;
            public Color OriginalEmission;
            public bool EmissionKeywordEnabled;
            public MaterialGlobalIlluminationFlags OriginalGlobalIlluminationFlags;
        }

        /// <summary>
        /// Per-light snapshot that RestoreBulb writes back.
        /// </summary>
        private sealed class BulbLightState
        {
            public Light Light;
            public bool OriginalEnabled;
            public Color OriginalColor;
            public float OriginalIntensity;
        }

        private void Awake()
        {
            piece = GetComponent<Piece>();
            networkView = GetComponent<ZNetView>();
            // Objects whose name begins with the egg prefix turn about local X and the rest about
            // local Z; the same prefix test picks which sound plays.
            rotationAxis = name.StartsWith("RWtoys_Robot_Egg", StringComparison.OrdinalIgnoreCase) ? Vector3.right : Vector3.forward;

            Transform trackCenter = FindDeepChild(transform, "TrackCenter");
            // Sphere is only searched under TrackCenter. If either is missing, keyPivot stays
            // null, so Interact returns false and Update never animates.
            keyPivot = trackCenter != null ? FindDeepChild(trackCenter, "Sphere") : null;
            if (keyPivot != null)
            {
                restLocalRotation = keyPivot.localRotation;
            }
            else
            {
                Debug.LogWarning("[MellaVio] TrackCenter/Sphere was not found on: " + name);
            }

            SetupBulb();

            if (networkView != null)
            {
                // Registered in Awake, so a remote start is handled even before the proxy collider
                // exists.
                networkView.Register(KeyRpcName, RpcTurnKey);
            }
        }

        private void Update()
        {
            // Deferred out of Awake because the network view may not be valid yet there.
            if (!interactionReady)
            {
                TryCreateInteractionTarget();
            }

            if (!isMoving || keyPivot == null)
            {
                return;
            }

            // Clamping stops a long frame from overshooting: at 350 degrees with a 1-second frame,
            // 350 + 18 = 368 becomes 360, and the check below stops the key in that frame.
            degreesTravelled = Mathf.Min(
                degreesTravelled + DegreesPerSecond * Time.deltaTime,
                FullTurn);
            // The angle is negated and applied on top of the rest rotation each frame, so the key
            // ends one full turn from rest.
            keyPivot.localRotation = restLocalRotation * Quaternion.AngleAxis(
                -degreesTravelled,
                rotationAxis);
            UpdateRainbowBulb(Time.deltaTime);

            // StopKey snaps back to the rest rotation, which after a full turn looks the same.
            if (degreesTravelled >= FullTurn)
            {
                StopKey();
            }
        }

        private void TryCreateInteractionTarget()
        {
            if (networkView == null || !networkView.IsValid())
            {
                return;
            }

            // If a child with the proxy's name already exists, it gets a proxy component if it
            // lacks one and is pointed at this toy.
            Transform existing = transform.Find(InteractionObjectName);
            if (existing != null)
            {
                ElephantKeyInteractionProxy proxy = existing.GetComponent<ElephantKeyInteractionProxy>();
                if (proxy == null)
                {
                    proxy = existing.gameObject.AddComponent<ElephantKeyInteractionProxy>();
                }
                proxy.Configure(this);
                interactionReady = true;
                return;
            }

            GameObject proxyObject = new GameObject(InteractionObjectName);
            proxyObject.transform.SetParent(transform, false);
            // NameToLayer returns -1 for unknown names, so the layer falls back from
            // piece_nonsolid to piece to this object's own layer.
            int layer = LayerMask.NameToLayer("piece_nonsolid");
            if (layer < 0)
            {
                layer = LayerMask.NameToLayer("piece");
            }
            proxyObject.layer = layer >= 0 ? layer : gameObject.layer;

            BoxCollider interactionCollider = proxyObject.AddComponent<BoxCollider>();
            interactionCollider.isTrigger = false;
            ApplyInteractionBounds(interactionCollider);

            ElephantKeyInteractionProxy keyProxy = proxyObject.AddComponent<ElephantKeyInteractionProxy>();
            keyProxy.Configure(this);
            interactionReady = true;
        }

        /// <summary>
        /// Fits the box around every child renderer, measured in this object's local space.
        /// </summary>
        private void ApplyInteractionBounds(BoxCollider interactionCollider)
        {
            if (interactionCollider == null)
            {
                return;
            }

            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
            bool hasBounds = false;
            Vector3 localMinimum = Vector3.zero;
            Vector3 localMaximum = Vector3.zero;

            for (int rendererIndex = 0; rendererIndex < renderers.Length; ++rendererIndex)
            {
                Renderer item = renderers[rendererIndex];
                if (item == null)
                {
                    continue;
                }

                Bounds bounds = item.bounds;
                // Each renderer's world bounds are axis-aligned in world space, so all eight
                // corners go into local space one by one. Their min and max then enclose the
                // renderer even when this object is rotated or scaled.
                for (int xSign = -1; xSign <= 1; xSign += 2)
                {
                    for (int ySign = -1; ySign <= 1; ySign += 2)
                    {
                        for (int zSign = -1; zSign <= 1; zSign += 2)
                        {
                            Vector3 worldCorner = bounds.center + Vector3.Scale(
                                bounds.extents,
                                new Vector3(xSign, ySign, zSign));
                            Vector3 localCorner = transform.InverseTransformPoint(worldCorner);
                            if (!hasBounds)
                            {
                                localMinimum = localCorner;
                                localMaximum = localCorner;
                                hasBounds = true;
                            }
                            else
                            {
                                localMinimum = Vector3.Min(localMinimum, localCorner);
                                localMaximum = Vector3.Max(localMaximum, localCorner);
                            }
                        }
                    }
                }
            }

            // With no renderers, a 2-unit cube is used, centred 0.5 units above the origin.
            if (!hasBounds)
            {
                interactionCollider.center = new Vector3(0f, 0.5f, 0f);
                interactionCollider.size = new Vector3(2f, 2f, 2f);
                return;
            }

            interactionCollider.center = (localMinimum + localMaximum) * 0.5f;
            // The 0.2 padding adds 0.1 on each side, making the box slightly easier to hit than
            // the mesh.
            interactionCollider.size = localMaximum - localMinimum + new Vector3(0.2f, 0.2f, 0.2f);
        }

        private void OnDisable()
        {
            // A toy disabled mid-turn comes back at rest with its bulb restored.
            StopKey();
        }

        /// <summary>
        /// The bulb's materials are this toy's own copies from Renderer.materials, so they go with
        /// the toy.
        /// </summary>
        private void OnDestroy()
        {
            for (int i = 0; i < bulbMaterials.Length; ++i)
            {
                UnityEngine.Object.Destroy(bulbMaterials[i].Material);
            }
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key does nothing, and a turn in progress cannot be restarted.
            if (hold || keyPivot == null || isMoving)
            {
                return false;
            }

            // Starts here first, then broadcasts. If the broadcast also reaches this instance,
            // RpcTurnKey ignores it because isMoving is already true.
            StartKey();
            if (networkView != null && networkView.IsValid())
            {
                networkView.InvokeRPC(ZNetView.Everybody, KeyRpcName);
            }
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            string verb = isMoving ? "Key is turning" : "[<color=yellow><b>E</b></color>] Wind key";
            return GetHoverName() + "\n" + verb;
        }

        public string GetHoverName()
        {
            // Falls back to a fixed name when there is no Piece or its name is blank.
            return piece != null && !string.IsNullOrWhiteSpace(piece.m_name)
                ? piece.m_name
                : "Wind-Up Elephant";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private void RpcTurnKey(long sender)
        {
            // Ignored while turning or within 0.1 seconds of the last start, so an echo of a start
            // already made does not begin a second turn.
            if (!isMoving && Time.time - lastStartTime > 0.1f)
            {
                StartKey();
            }
        }

        private void StartKey()
        {
            if (keyPivot == null || isMoving)
            {
                return;
            }

            // Resets the angle and bulb clock, so every turn starts from rest with the hue at
            // zero.
            keyPivot.localRotation = restLocalRotation;
            degreesTravelled = 0f;
            bulbElapsed = 0f;
            lastStartTime = Time.time;
            isMoving = true;
            // Only one of these two plays, because they test the egg name prefix in opposite ways.
            PlayElephantSound();
            PlayEggSound();
        }

        private void PlayElephantSound()
        {
            if (name.StartsWith("RWtoys_Robot_Egg", StringComparison.OrdinalIgnoreCase) ||
                elephantSoundPrefab == null ||
                keyPivot == null)
            {
                return;
            }

            // The sound object is spawned unparented at the key and removed by its own timed
            // Destroy.
            GameObject soundObject = UnityEngine.Object.Instantiate(
                elephantSoundPrefab,
                keyPivot.position,
                Quaternion.identity);
            AudioSource source = soundObject.GetComponent<AudioSource>();
            if (source != null)
            {
                // Stopping, turning off play-on-awake and loop, then playing gives exactly one
                // play of the clip whatever the prefab was set to.
                source.Stop();
                source.playOnAwake = false;
                source.loop = false;
                source.Play();
                // Destroyed 0.1 seconds after the clip ends, or after 21 seconds when there is no
                // clip or no AudioSource.
                UnityEngine.Object.Destroy(soundObject, source.clip != null ? source.clip.length + 0.1f : 21f);
            }
            else
            {
                UnityEngine.Object.Destroy(soundObject, 21f);
            }
        }

        private void PlayEggSound()
        {
            // Mirrors PlayElephantSound, but only for objects whose name has the egg prefix.
            if (!name.StartsWith("RWtoys_Robot_Egg", StringComparison.OrdinalIgnoreCase) ||
                eggSoundPrefab == null ||
                keyPivot == null)
            {
                return;
            }

            GameObject soundObject = UnityEngine.Object.Instantiate(
                eggSoundPrefab,
                keyPivot.position,
                Quaternion.identity);
            AudioSource source = soundObject.GetComponent<AudioSource>();
            if (source != null)
            {
                source.Stop();
                source.playOnAwake = false;
                source.loop = false;
                source.Play();
                UnityEngine.Object.Destroy(soundObject, source.clip != null ? source.clip.length + 0.1f : 21f);
            }
            else
            {
                UnityEngine.Object.Destroy(soundObject, 21f);
            }
        }

        /// <summary>
        /// Called at the end of a turn and from OnDisable. Works without a key transform and still
        /// restores the bulb.
        /// </summary>
        private void StopKey()
        {
            if (keyPivot != null)
            {
                keyPivot.localRotation = restLocalRotation;
            }

            degreesTravelled = 0f;
            bulbElapsed = 0f;
            isMoving = false;
            RestoreBulb();
        }

        private void SetupBulb()
        {
            // The bulb may sit anywhere under the toy. Without one, both arrays stay empty and
            // UpdateRainbowBulb returns at once.
            Transform bulb = FindDeepChild(transform, "Bulb");
            if (bulb == null)
            {
                return;
            }

            List<BulbMaterialState> materials = new List<BulbMaterialState>();
            HashSet<Material> seen = new HashSet<Material>();
            Renderer[] renderers = bulb.GetComponentsInChildren<Renderer>(true);
            for (int rendererIndex = 0; rendererIndex < renderers.Length; ++rendererIndex)
            {
                Renderer item = renderers[rendererIndex];
                if (item == null)
                {
                    continue;
                }

                // Renderer.materials returns this renderer's own instances, so colour changes stay
                // on this toy; OnDestroy destroys them.
                Material[] rendererMaterials = item.materials;
                for (int materialIndex = 0; materialIndex < rendererMaterials.Length; ++materialIndex)
                {
                    Material material = rendererMaterials[materialIndex];
                    // The set skips a material shared by several renderers, so it is snapshotted
                    // and restored only once.
                    if (material == null || !seen.Add(material))
                    {
                        continue;
                    }

                    string colorProperty = null;
                    // _Color is preferred over _BaseColor when a material has both.
                    if (material.HasProperty("_Color"))
                    {
                        colorProperty = "_Color";
                    }
                    else if (material.HasProperty("_BaseColor"))
                    {
                        colorProperty = "_BaseColor";
                    }

                    bool hasEmission = material.HasProperty("_EmissionColor");
                    materials.Add(new BulbMaterialState
                    {
                        Material = material,
                        ColorProperty = colorProperty,
                        OriginalColor = colorProperty != null ? material.GetColor(colorProperty) : Color.white,
                        HasEmission = hasEmission,
                        OriginalEmission = hasEmission ? material.GetColor("_EmissionColor") : Color.black,
                        EmissionKeywordEnabled = material.IsKeywordEnabled("_EMISSION"),
                        OriginalGlobalIlluminationFlags = material.globalIlluminationFlags
                    });
                }
            }
            bulbMaterials = materials.ToArray();

            Light[] lights = bulb.GetComponentsInChildren<Light>(true);
            // A bulb with no light gets a disabled point light with zero intensity. That state is
            // recorded as original, so RestoreBulb switches it off again.
            if (lights.Length == 0)
            {
                Light generatedLight = bulb.gameObject.AddComponent<Light>();
                generatedLight.type = LightType.Point;
                generatedLight.range = DefaultLightRange;
                generatedLight.intensity = 0f;
                generatedLight.shadows = LightShadows.None;
                generatedLight.enabled = false;
                lights = new Light[] { generatedLight };
            }
            bulbLights = new BulbLightState[lights.Length];
            for (int lightIndex = 0; lightIndex < lights.Length; ++lightIndex)
            {
                Light item = lights[lightIndex];
                bulbLights[lightIndex] = new BulbLightState
                {
                    Light = item,
                    OriginalEnabled = item != null && item.enabled,
                    OriginalColor = item != null ? item.color : Color.white,
                    OriginalIntensity = item != null ? item.intensity : 1f
                };
            }
        }

        private void UpdateRainbowBulb(float deltaTime)
        {
            if (bulbMaterials.Length == 0 && bulbLights.Length == 0)
            {
                return;
            }

            bulbElapsed += deltaTime;
            // For example, 5 seconds into the turn the hue is 5 × 0.12 = 0.6.
            float hue = Mathf.Repeat(bulbElapsed * RainbowCyclesPerSecond, 1f);
            // The −π/2 shift makes blinkWave 0 at the start of a turn and 1 half a blink later,
            // about 1.43 seconds in.
            float blinkWave = (Mathf.Sin(bulbElapsed * Mathf.PI * 2f * BlinkCyclesPerSecond - Mathf.PI * 0.5f) + 1f) * 0.5f;
            // Glow runs from 0.05 to 1, so the bulb keeps a faint colour at the bottom of each
            // blink.
            float glowAmount = Mathf.Lerp(0.05f, 1f, blinkWave);
            Color rainbow = Color.HSVToRGB(hue, 1f, 1f);

            for (int i = 0; i < bulbMaterials.Length; ++i)
            {
                BulbMaterialState state = bulbMaterials[i];
                if (state == null || state.Material == null)
                {
                    continue;
                }

                if (state.ColorProperty != null)
                {
                    // Blends the material's own colour toward the rainbow by the glow amount.
                    state.Material.SetColor(state.ColorProperty, Color.Lerp(state.OriginalColor, rainbow, glowAmount));
                }
                if (state.HasEmission)
                {
                    // The emission keyword and realtime emissive flag are forced on so the colour
                    // shows; RestoreBulb puts back the recorded keyword state and flags.
                    state.Material.EnableKeyword("_EMISSION");
                    state.Material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.RealtimeEmissive;
                    state.Material.SetColor("_EmissionColor", rainbow * EmissionIntensity * glowAmount);
                }
            }

            for (int i = 0; i < bulbLights.Length; ++i)
            {
                BulbLightState state = bulbLights[i];
                if (state == null || state.Light == null)
                {
                    continue;
                }

                state.Light.enabled = true;
                state.Light.color = rainbow;
                // Uses at least 1.8: an original intensity of 1 becomes 1.8, then 0.9 at half
                // glow.
                state.Light.intensity = Mathf.Max(state.OriginalIntensity, DefaultLightIntensity) * glowAmount;
            }
        }

        /// <summary>
        /// Writes back every value SetupBulb recorded, including whether the emission keyword was
        /// on.
        /// </summary>
        private void RestoreBulb()
        {
            for (int i = 0; i < bulbMaterials.Length; ++i)
            {
                BulbMaterialState state = bulbMaterials[i];
                if (state == null || state.Material == null)
                {
                    continue;
                }

                if (state.ColorProperty != null)
                {
                    state.Material.SetColor(state.ColorProperty, state.OriginalColor);
                }
                if (state.HasEmission)
                {
                    state.Material.SetColor("_EmissionColor", state.OriginalEmission);
                    state.Material.globalIlluminationFlags = state.OriginalGlobalIlluminationFlags;
                    if (state.EmissionKeywordEnabled)
                    {
                        state.Material.EnableKeyword("_EMISSION");
                    }
                    else
                    {
                        state.Material.DisableKeyword("_EMISSION");
                    }
                }
            }

            for (int i = 0; i < bulbLights.Length; ++i)
            {
                BulbLightState state = bulbLights[i];
                if (state == null || state.Light == null)
                {
                    continue;
                }

                state.Light.enabled = state.OriginalEnabled;
                state.Light.color = state.OriginalColor;
                state.Light.intensity = state.OriginalIntensity;
            }
        }

        /// <summary>
        /// Depth-first, case-insensitive search that returns the first match in child order; the
        /// parent itself is not compared.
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

                Transform nested = FindDeepChild(child, childName);
                if (nested != null)
                {
                    return nested;
                }
            }

            return null;
        }
    }
}
