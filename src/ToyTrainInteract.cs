/*
 * Makes a placed toy piece animate when a player interacts with it: a train circles once, a blue
 * robot hops and then spins once, and a plane's propeller spins fifty turns. Update keeps calling
 * TryCreateInteractionTarget until the network view is valid; that call builds or reuses a child
 * object with a box collider sized to the renderers, plus a proxy that forwards hover and interact
 * calls here. Interact starts the animation locally and broadcasts an RPC so other clients run it
 * too. Update advances the pose each frame, and StopTrain snaps it back to the rest pose captured
 * in Awake.
 */
using System;
using UnityEngine;

namespace MellaVio
{
    /// <summary>
    /// Awake fixes the kind of toy from the object name's prefix, and a name that matches neither
    /// prefix is treated as a train.
    /// </summary>
    [DisallowMultipleComponent]
    public class ToyTrainInteract : MonoBehaviour, Hoverable, Interactable
    {
        private const string TrainRpcName = "MellaVio_RunTrain";
        private const string InteractionObjectName = "ToyTrainInteraction";
        /// <summary>
        /// Train speed is 18 degrees per second, so one 360-degree lap takes 20 seconds.
        /// </summary>
        private const float DegreesPerSecond = 18f;
        /// <summary>
        /// The robot spins its full turn in one second, after its hop has finished.
        /// </summary>
        private const float RobotDegreesPerSecond = 360f;
        /// <summary>
        /// Peak height of the robot's hop in local units, reached halfway through
        /// RobotJumpDuration.
        /// </summary>
        private const float RobotJumpHeight = 0.3f;
        private const float RobotJumpDuration = 0.3f;
        private const float FullTurn = 360f;
        private const float PlaneSpinDuration = 7f;
        private const float PlaneFullTurns = 50f;
        /// <summary>
        /// 50 × 360 = 18000 degrees, a whole number of turns, so the propeller ends where it
        /// started.
        /// </summary>
        private const float PlaneTotalDegrees = PlaneFullTurns * FullTurn;
        /// <summary>
        /// 18000 / 7 ≈ 2571 degrees per second.
        /// </summary>
        private const float PlaneDegreesPerSecond = PlaneTotalDegrees / PlaneSpinDuration;
        /// <summary>
        /// These prefabs are shared by every instance and set through the Configure*Sound methods.
        /// A prefab left null means that kind of toy plays no sound.
        /// </summary>
        private static GameObject robotSoundPrefab;
        private static GameObject planeSoundPrefab;
        private static GameObject trainSoundPrefab;

        private Piece piece;
        private ZNetView networkView;
        private Transform trainPivot;
        /// <summary>
        /// The rest pose is captured once in Awake. Every start and stop resets the pivot to it, so
        /// rotations do not build up across runs.
        /// </summary>
        private Quaternion restWorldRotation;
        private Quaternion restLocalRotation;
        private Vector3 restLocalPosition;
        /// <summary>
        /// Angle covered in the current run, clamped to the target in Update.
        /// </summary>
        private float degreesTravelled;
        private float robotJumpElapsed;
        /// <summary>
        /// Starts far in the past so the first RPC passes the 0.1 second check in RpcRunTrain.
        /// </summary>
        private float lastStartTime = -100f;
        /// <summary>
        /// Set once the interaction child exists and is linked; until then Update retries every
        /// frame.
        /// </summary>
        private bool interactionReady;
        private bool isMoving;
        private bool isPlane;
        private bool isRobot;
        private bool isRobotJumping;

        public static void ConfigureRobotSound(GameObject soundPrefab)
        {
            robotSoundPrefab = soundPrefab;
        }

        public static void ConfigurePlaneSound(GameObject soundPrefab)
        {
            planeSoundPrefab = soundPrefab;
        }

        public static void ConfigureTrainSound(GameObject soundPrefab)
        {
            trainSoundPrefab = soundPrefab;
        }

        private void Awake()
        {
            piece = GetComponent<Piece>();
            networkView = GetComponent<ZNetView>();
            // Prefix matches ignore case and only test the start, so a suffix such as Unity's
            // "(Clone)" still matches.
            isPlane = name.StartsWith("RWtoys_Plane", StringComparison.OrdinalIgnoreCase);
            isRobot = name.StartsWith("RWtoys_Robot_Blue", StringComparison.OrdinalIgnoreCase);

            Transform trackCenter = FindDeepChild(transform, "TrackCenter");
            // Planes animate a child named Sphere and the other toys a child named pivot, each
            // searched only under TrackCenter. If either is missing, trainPivot stays null and the
            // toy can never start.
            trainPivot = trackCenter != null ? FindDeepChild(trackCenter, isPlane ? "Sphere" : "pivot") : null;
            if (trainPivot != null)
            {
                restWorldRotation = trainPivot.rotation;
                restLocalRotation = trainPivot.localRotation;
                restLocalPosition = trainPivot.localPosition;
            }
            else
            {
                Debug.LogWarning("[MellaVio] TrackCenter/" + (isPlane ? "Sphere" : "pivot") + " was not found on: " + name);
            }

            if (networkView != null)
            {
                // Registered on each instance so broadcast starts from other clients reach this
                // handler.
                networkView.Register(TrainRpcName, RpcRunTrain);
            }
        }

        private void Update()
        {
            if (!interactionReady)
            {
                TryCreateInteractionTarget();
            }

            // Nothing to animate until StartTrain sets isMoving.
            if (!isMoving || trainPivot == null)
            {
                return;
            }

            // The robot's hop runs before its spin, and the frame that ends the hop returns
            // without rotating.
            if (isRobot && isRobotJumping)
            {
                robotJumpElapsed = Mathf.Min(robotJumpElapsed + Time.deltaTime, RobotJumpDuration);
                float t = robotJumpElapsed / RobotJumpDuration;
                // Half a sine wave: 0 at the start and end, and 0.3 at t = 0.5, which is 0.15
                // seconds in.
                float jump = Mathf.Sin(t * Mathf.PI) * RobotJumpHeight;
                trainPivot.localPosition = restLocalPosition + Vector3.up * jump;

                if (robotJumpElapsed >= RobotJumpDuration)
                {
                    // Snaps exactly to rest so the spin starts from the original height.
                    trainPivot.localPosition = restLocalPosition;
                    isRobotJumping = false;
                }
                return;
            }

            float rotationSpeed = isPlane ? PlaneDegreesPerSecond : (isRobot ? RobotDegreesPerSecond : DegreesPerSecond);
            float targetDegrees = isPlane ? PlaneTotalDegrees : FullTurn;
            // Example: a train at 60 fps gains 18 / 60 = 0.3 degrees per frame, and the clamp
            // keeps the last frame from passing 360.
            degreesTravelled += rotationSpeed * Time.deltaTime;
            degreesTravelled = Mathf.Min(degreesTravelled, targetDegrees);
            if (isPlane)
            {
                // The propeller turns about its own forward axis, applied after the rest rotation
                // so it stays in the pivot's local frame.
                trainPivot.localRotation = restLocalRotation * Quaternion.AngleAxis(-degreesTravelled, Vector3.forward);
            }
            else
            {
                // Trains and the robot turn about the world up axis, applied before the rest world
                // rotation, so the pivot and its children turn about a vertical axis. The negative
                // angle sets the direction.
                trainPivot.rotation = Quaternion.AngleAxis(-degreesTravelled, Vector3.up) * restWorldRotation;
            }

            if (degreesTravelled >= targetDegrees)
            {
                // Reaching the target restores the rest pose and clears isMoving, which re-enables
                // Interact and the start prompt.
                StopTrain();
            }
        }

        private void TryCreateInteractionTarget()
        {
            // Waits for a valid network view; until then Update calls this again every frame.
            if (networkView == null || !networkView.IsValid())
            {
                return;
            }

            // Reuses a child that already has this name instead of adding a second one, and adds a
            // proxy to it if it has none.
            Transform existing = transform.Find(InteractionObjectName);
            if (existing != null)
            {
                ToyTrainInteractionProxy existingProxy = existing.GetComponent<ToyTrainInteractionProxy>();
                if (existingProxy == null)
                {
                    existingProxy = existing.gameObject.AddComponent<ToyTrainInteractionProxy>();
                }
                existingProxy.Configure(this);
                interactionReady = true;
                return;
            }

            GameObject interactionObject = new GameObject(InteractionObjectName);
            interactionObject.transform.SetParent(transform, false);
            // The layer falls back from piece_nonsolid to piece, and then to this object's own
            // layer when neither name exists, since NameToLayer returns -1 for an unknown name.
            int interactionLayer = LayerMask.NameToLayer("piece_nonsolid");
            if (interactionLayer < 0)
            {
                interactionLayer = LayerMask.NameToLayer("piece");
            }
            interactionObject.layer = interactionLayer >= 0 ? interactionLayer : gameObject.layer;

            BoxCollider interactionCollider = interactionObject.AddComponent<BoxCollider>();
            interactionCollider.isTrigger = false;
            // The size is taken from the renderers at this moment, so it reflects the pose at the
            // time the collider is built.
            ApplyInteractionBounds(interactionCollider);

            // AddComponent runs the proxy's Awake right away, and Configure then sets the link
            // explicitly.
            ToyTrainInteractionProxy proxy = interactionObject.AddComponent<ToyTrainInteractionProxy>();
            proxy.Configure(this);
            interactionReady = true;
        }

        private void ApplyInteractionBounds(BoxCollider interactionCollider)
        {
            if (interactionCollider == null)
            {
                return;
            }

            // Passing true includes renderers on inactive objects.
            Renderer[] renderers = GetComponentsInChildren<Renderer>(true);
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
                // Each renderer's world-space box is reduced to its eight corners. Each corner is
                // moved into this object's local space and folded into one min/max box, so any
                // rotation or scale on the root is taken into account.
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

            // With no renderers, a fallback box 4 wide, 1 tall and 4 deep rests on the local
            // origin.
            if (!hasBounds)
            {
                interactionCollider.center = new Vector3(0f, 0.5f, 0f);
                interactionCollider.size = new Vector3(4f, 1f, 4f);
                return;
            }

            interactionCollider.center = (min + max) * 0.5f;
            // Adds 0.1 on every side; for example, corners spanning -1 to 1 on x give a size of
            // 2.2.
            interactionCollider.size = max - min + new Vector3(0.2f, 0.2f, 0.2f);
        }

        private void OnDisable()
        {
            // Restores the rest pose so a disabled toy is not left partway through its animation.
            StopTrain();
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the key, a missing pivot or a run already in progress each refuse the
            // interaction.
            if (hold || trainPivot == null || isMoving)
            {
                return false;
            }

            // Starts locally before broadcasting, so if the broadcast also reaches this client,
            // RpcRunTrain finds isMoving set and does nothing.
            StartTrain();
            if (networkView != null && networkView.IsValid())
            {
                networkView.InvokeRPC(ZNetView.Everybody, TrainRpcName);
            }

            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        public string GetHoverText()
        {
            if (isMoving)
            {
                // While moving, the hover shows a status line instead of the key prompt.
                return GetHoverName() + (isPlane ? "\nPropeller is spinning" : (isRobot ? "\nRobot is moving" : "\nTrain is moving"));
            }

            return GetHoverName() + (isPlane ? "\n[<color=yellow><b>E</b></color>] Spin propeller" : (isRobot ? "\n[<color=yellow><b>E</b></color>] Start robot" : "\n[<color=yellow><b>E</b></color>] Start train"));
        }

        public string GetHoverName()
        {
            // Falls back to a fixed name when the Piece component is absent or its name is blank.
            return piece != null && !string.IsNullOrWhiteSpace(piece.m_name) ? piece.m_name : "Toy Train";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        private void RpcRunTrain(long sender)
        {
            // Skips the start if a run is already going or one began less than 0.1 seconds ago.
            if (!isMoving && Time.time - lastStartTime > 0.1f)
            {
                StartTrain();
            }
        }

        private void StartTrain()
        {
            if (trainPivot == null || isMoving)
            {
                return;
            }

            // Resets the pose before counting starts, so every run begins from rest.
            if (isPlane)
            {
                trainPivot.localRotation = restLocalRotation;
            }
            else
            {
                trainPivot.rotation = restWorldRotation;
            }
            if (isRobot)
            {
                trainPivot.localPosition = restLocalPosition;
            }
            degreesTravelled = 0f;
            robotJumpElapsed = 0f;
            lastStartTime = Time.time;
            isMoving = true;
            // Only the robot begins with a hop; for trains and planes, Update goes straight to
            // rotation.
            isRobotJumping = isRobot;
            // Each Play* method checks the toy kind, so at most one of the three sounds plays per
            // start.
            PlayRobotSound();
            PlayPlaneSound();
            PlayTrainSound();
        }

        private void PlayRobotSound()
        {
            if (!isRobot || robotSoundPrefab == null || trainPivot == null)
            {
                return;
            }

            // The sound object is spawned at the pivot's position but not parented to it, so it
            // stays where it was spawned.
            GameObject soundObject = Instantiate(robotSoundPrefab, trainPivot.position, Quaternion.identity);
            AudioSource source = soundObject.GetComponent<AudioSource>();
            if (source != null)
            {
                // Stops any playback started by the prefab, then plays once without looping.
                source.Stop();
                source.playOnAwake = false;
                source.loop = false;
                source.Play();
                // Destroys the spawned object 0.1 seconds after the clip ends, or after a fixed
                // delay when there is no clip.
                Destroy(soundObject, source.clip != null ? source.clip.length + 0.1f : 8f);
            }
            else
            {
                Destroy(soundObject, 8f);
            }
        }

        private void PlayPlaneSound()
        {
            if (!isPlane || planeSoundPrefab == null || trainPivot == null)
            {
                return;
            }

            // Same spawn, play and destroy steps as PlayRobotSound, for planes only.
            GameObject soundObject = Instantiate(planeSoundPrefab, trainPivot.position, Quaternion.identity);
            AudioSource source = soundObject.GetComponent<AudioSource>();
            if (source != null)
            {
                source.Stop();
                source.playOnAwake = false;
                source.loop = false;
                source.Play();
                Destroy(soundObject, source.clip != null ? source.clip.length + 0.1f : 8f);
            }
            else
            {
                Destroy(soundObject, 8f);
            }
        }

        private void PlayTrainSound()
        {
            // Used only for toys that are neither a plane nor a robot, and its fallback lifetime
            // is longer than the other two.
            if (isPlane || isRobot || trainSoundPrefab == null || trainPivot == null)
            {
                return;
            }

            GameObject soundObject = Instantiate(trainSoundPrefab, trainPivot.position, Quaternion.identity);
            AudioSource source = soundObject.GetComponent<AudioSource>();
            if (source != null)
            {
                source.Stop();
                source.playOnAwake = false;
                source.loop = false;
                source.Play();
                Destroy(soundObject, source.clip != null ? source.clip.length + 0.1f : 21f);
            }
            else
            {
                Destroy(soundObject, 21f);
            }
        }

        private void StopTrain()
        {
            // The pose is restored only if the pivot exists, but the counters and flags are
            // cleared either way.
            if (trainPivot != null)
            {
                if (isPlane)
                {
                    trainPivot.localRotation = restLocalRotation;
                }
                else
                {
                    trainPivot.rotation = restWorldRotation;
                }
                if (isRobot)
                {
                    trainPivot.localPosition = restLocalPosition;
                }
            }

            degreesTravelled = 0f;
            robotJumpElapsed = 0f;
            isMoving = false;
            isRobotJumping = false;
        }

        /// <summary>
        /// Depth-first, case-insensitive search that tests each child and then its whole subtree
        /// before moving to the next sibling. The parent itself is never matched, and the first
        /// match wins.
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
    /// Sits on the generated interaction child and hands every call to the linked ToyTrainInteract.
    /// With no link it returns false, an empty string or zero.
    /// </summary>
    [DisallowMultipleComponent]
    public class ToyTrainInteractionProxy : MonoBehaviour, Hoverable, Interactable
    {
        private ToyTrainInteract toyTrain;

        private void Awake()
        {
            // Falls back to the nearest ToyTrainInteract above it when nothing has been configured
            // yet; Configure replaces this.
            if (toyTrain == null)
            {
                toyTrain = GetComponentInParent<ToyTrainInteract>();
            }
        }

        public void Configure(ToyTrainInteract target)
        {
            toyTrain = target;
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            return toyTrain != null && toyTrain.Interact(user, hold, alt);
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return toyTrain != null && toyTrain.UseItem(user, item);
        }

        public string GetHoverText()
        {
            return toyTrain != null ? toyTrain.GetHoverText() : string.Empty;
        }

        public string GetHoverName()
        {
            return toyTrain != null ? toyTrain.GetHoverName() : string.Empty;
        }

        public float GetHoverOffset()
        {
            return 0f;
        }
    }
}
