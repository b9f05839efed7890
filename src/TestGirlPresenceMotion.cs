/*
 * Drives small idle motions on a humanoid avatar: random head and chest gestures, eye blinks
 * through a blend shape, and a per-frame pull that makes the arms hang downward. Initialize finds
 * the Animator's bones, records their rest rotations and the blink shapes, then starts two
 * coroutines. Update eases a speech weight toward whether the sibling reader reports speaking, and
 * the gesture loop reads that weight to shorten its waits and enlarge its gestures. LateUpdate
 * re-aims the arm chains each frame, and OnDisable stops both coroutines and writes rest rotations
 * and zero blink weights back.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using Random = System.Random;

namespace TestGirlTTS
{
    [DisallowMultipleComponent]
    [DefaultExecutionOrder(11000)]
    public sealed class TestGirlPresenceMotion : MonoBehaviour
    {
        /// <summary>
        /// One entry per renderer and shape index whose name matches the close shape; when it is
        /// empty the blink loop skips every blink.
        /// </summary>
        readonly List<BlinkBinding> blinkBindings = new List<BlinkBinding>();

        WindowsTtsReader reader;
        Animator animator;
        Transform chest;
        Transform upperChest;
        Transform head;
        Transform leftUpperArm, leftLowerArm, leftHand;
        Transform rightUpperArm, rightLowerArm, rightHand;
        /// <summary>
        /// Captured once in Initialize; gestures end by snapping to these values, and OnDisable
        /// restores them. Missing optional bones keep identity, but every write to them is
        /// null-guarded.
        /// </summary>
        Quaternion chestRestRotation;
        Quaternion upperChestRestRotation;
        Quaternion headRestRotation;
        Quaternion leftUpperArmRestRotation;
        Quaternion leftLowerArmRestRotation;
        Quaternion rightUpperArmRestRotation;
        Quaternion rightLowerArmRestRotation;
        Random random;
        /// <summary>
        /// Kept so StartPresenceRoutines never starts a second copy, and so OnDisable can stop
        /// them.
        /// </summary>
        Coroutine idleRoutine;
        Coroutine blinkRoutine;
        /// <summary>
        /// Ranges from 0 when silent to 1 while speaking.
        /// </summary>
        float speechBlend;
        bool initialized;

        /// <summary>
        /// Gesture timings are in seconds and gesture amplitudes are in degrees.
        /// </summary>
        const float GestureIntervalMinimum = 4f;
        const float GestureIntervalMaximum = 12f;
        const float GestureDurationMinimum = 0.7f;
        const float GestureDurationMaximum = 1.15f;
        const float GestureHeadYaw = 2.8f;
        const float GestureHeadPitch = 2.4f;
        const float GestureChestYaw = 1.1f;
        const float GestureChestRoll = 0.5f;

        /// <summary>
        /// Initialize returns at once if OnEnable already ran it.
        /// </summary>
        void Start()
        {
            Initialize();
        }

        void OnEnable()
        {
            // When the object's scene is not valid, OnEnable does not initialize, and Start does
            // it later.
            if (!initialized && gameObject.scene.IsValid())
                Initialize();
            // This does nothing until initialized; Initialize starts the loops itself.
            StartPresenceRoutines();
        }

        void OnDisable()
        {
            // A failed Initialize leaves bones null, so nothing here could be restored.
            if (!initialized)
                return;

            if (idleRoutine != null)
            {
                StopCoroutine(idleRoutine);
                // Clearing the handle lets the next OnEnable start a new loop.
                idleRoutine = null;
            }

            if (blinkRoutine != null)
            {
                StopCoroutine(blinkRoutine);
                blinkRoutine = null;
            }

            // Initialize only sets initialized once chest and head are non-null, so these writes
            // need no guard.
            chest.localRotation = chestRestRotation;
            if (upperChest != null)
                upperChest.localRotation = upperChestRestRotation;
            head.localRotation = headRestRotation;
            if (leftUpperArm != null)
                leftUpperArm.localRotation = leftUpperArmRestRotation;
            if (leftLowerArm != null)
                leftLowerArm.localRotation = leftLowerArmRestRotation;
            if (rightUpperArm != null)
                rightUpperArm.localRotation = rightUpperArmRestRotation;
            if (rightLowerArm != null)
                rightLowerArm.localRotation = rightLowerArmRestRotation;
            // Zeroing the weights opens the eyes when the component is disabled in the middle of a
            // blink.
            foreach (BlinkBinding binding in blinkBindings)
            {
                if (binding.Renderer != null)
                    binding.Renderer.SetBlendShapeWeight(binding.Index, 0f);
            }
        }

        void Initialize()
        {
            if (initialized)
                return;

            // The reader may be absent, and then Update leaves speechBlend at 0.
            reader = GetComponent<WindowsTtsReader>();
            animator = GetComponentInChildren<Animator>(true);
            // Bone lookup by HumanBodyBones needs a humanoid avatar. Setting enabled to false runs
            // OnDisable, which returns early because initialized is still false.
            if (animator == null || animator.avatar == null || !animator.avatar.isHuman)
            {
                Debug.LogWarning("Test Girl presence motion needs a humanoid Animator.", this);
                enabled = false;
                return;
            }

            // AlwaysAnimate keeps the Animator evaluating when the avatar is off screen.
            animator.updateMode = AnimatorUpdateMode.AnimatePhysics;
            animator.cullingMode = AnimatorCullingMode.AlwaysAnimate;

            chest = animator.GetBoneTransform(HumanBodyBones.Chest);
            upperChest = animator.GetBoneTransform(HumanBodyBones.UpperChest);
            head = animator.GetBoneTransform(HumanBodyBones.Head);
            leftUpperArm = animator.GetBoneTransform(HumanBodyBones.LeftUpperArm);
            leftLowerArm = animator.GetBoneTransform(HumanBodyBones.LeftLowerArm);
            leftHand = animator.GetBoneTransform(HumanBodyBones.LeftHand);
            rightUpperArm = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            rightLowerArm = animator.GetBoneTransform(HumanBodyBones.RightLowerArm);
            rightHand = animator.GetBoneTransform(HumanBodyBones.RightHand);
            // Only chest and head are required; the upper chest and arm bones are optional and
            // checked before each use.
            if (chest == null || head == null)
            {
                Debug.LogWarning("Test Girl presence motion could not find her core humanoid bones.", this);
                enabled = false;
                return;
            }

            chestRestRotation = chest.localRotation;
            upperChestRestRotation = upperChest != null
                ? upperChest.localRotation
                : Quaternion.identity;
            headRestRotation = head.localRotation;
            leftUpperArmRestRotation = leftUpperArm != null
                ? leftUpperArm.localRotation
                : Quaternion.identity;
            leftLowerArmRestRotation = leftLowerArm != null
                ? leftLowerArm.localRotation
                : Quaternion.identity;
            rightUpperArmRestRotation = rightUpperArm != null
                ? rightUpperArm.localRotation
                : Quaternion.identity;
            rightLowerArmRestRotation = rightLowerArm != null
                ? rightLowerArm.localRotation
                : Quaternion.identity;
            // Two instances seeded on the same tick get different sequences only if their names
            // hash differently.
            random = new Random(System.Environment.TickCount ^ gameObject.name.GetHashCode());
            FindBlinkBlendShapes();
            initialized = true;
            // OnEnable may already have run before initialization, and at that point it could not
            // start the loops.
            StartPresenceRoutines();
        }

        void Update()
        {
            if (!initialized || reader == null)
                return;

            // At 2.4 per second a full change between 0 and 1 takes about 0.42 s. It uses unscaled
            // time, unlike the gesture and blink timing.
            speechBlend = Mathf.MoveTowards(
                speechBlend,
                reader.IsSpeaking ? 1f : 0f,
                Time.unscaledDeltaTime * 2.4f);
        }

        void LateUpdate()
        {
            if (!initialized)
                return;

            // Test Girl's Unity Humanoid shoulder bind pose is horizontal in
            // the avatar instance rather than the exported VRM pose. Aim the
            // arm chains down in Animator LateUpdate so normal/native speech
            // cannot border pop the arms by snapping straight into a rest
            // pose.
            AimBoneDown(leftUpperArm, leftLowerArm);
            // Upper arms go first because rotating them moves the lower arm and hand; each lower
            // arm then aims from its new position.
            AimBoneDown(leftLowerArm, leftHand);
            AimBoneDown(rightUpperArm, rightLowerArm);
            AimBoneDown(rightLowerArm, rightHand);
        }

        /// <summary>
        /// Rotates the bone in world space by the shortest turn that maps the bone-to-child
        /// direction onto world down; multiplying on the left applies the turn in world frame. For
        /// example, an arm pointing along +X gets a 90 degree turn about Z, which leaves the child
        /// directly below.
        /// </summary>
        static void AimBoneDown(Transform bone, Transform child)
        {
            if (bone == null || child == null)
                return;

            Vector3 current = child.position - bone.position;
            // Coincident bones, less than 0.001 units apart, give no direction to aim.
            if (current.sqrMagnitude <= 0.000001f)
                return;

            bone.rotation = Quaternion.FromToRotation(
                current.normalized,
                Vector3.down) * bone.rotation;
        }

        void StartPresenceRoutines()
        {
            if (!initialized)
                return;

            if (idleRoutine == null)
                idleRoutine = StartCoroutine(RunPresenceLoop());
            if (blinkRoutine == null)
                blinkRoutine = StartCoroutine(RunBlinkLoop());
        }

        IEnumerator RunPresenceLoop()
        {
            while (enabled)
            {
                // Range gives 4 to 12 s, and while speaking (blend above 0.2) 0.5 is taken off, so
                // 4.3 becomes 3.8. With these constants the shortest wait is 3.5, so the floor of
                // 2 does not bind.
                float delay = Range(GestureIntervalMinimum, GestureIntervalMaximum) -
                    (speechBlend > 0.2f ? 0.5f : 0f);
                yield return new WaitForSeconds(Mathf.Max(2f, delay));
                // continue goes back to the while check, which exits once the component is
                // disabled.
                if (!enabled || !initialized)
                    continue;

                // Yielding the nested enumerator runs the gesture to completion before the next
                // wait, so gestures never overlap.
                yield return PlayOneShotGesture();
            }
        }

        IEnumerator PlayOneShotGesture()
        {
            // 0 moves the head only, 1 the chest only, and 2 the upper chest plus the head at 70
            // percent.
            int gesture = random.Next(0, 3);
            float duration = Range(GestureDurationMinimum, GestureDurationMaximum);
            float elapsed = 0f;
            // For example, a speech blend of 0.5 gives a scale of 0.75.
            float scale = Mathf.Lerp(0.5f, 1f, speechBlend);
            Quaternion targetHead = headRestRotation;
            Quaternion targetChest = chestRestRotation;
            Quaternion targetUpperChest = upperChestRestRotation;
            // Gestures start from the current pose, which may differ from the rest pose.
            Quaternion startHead = head.localRotation;
            Quaternion startChest = chest.localRotation;
            Quaternion startUpperChest = upperChest != null
                ? upperChest.localRotation
                : Quaternion.identity;

            // Every target is built whatever gesture was picked. At scale 1 the pitch is 1.44 to
            // 3.6 degrees and the yaw 2.24 to 5.04 degrees, each with a random sign.
            targetHead *= Quaternion.Euler(
                RandomSign() * Range(0.6f, 1.5f) * GestureHeadPitch * scale,
                RandomSign() * Range(0.8f, 1.8f) * GestureHeadYaw * scale,
                0f);
            targetChest *= Quaternion.Euler(
                0f,
                RandomSign() * GestureChestYaw * scale,
                RandomSign() * GestureChestRoll * scale);
            if (upperChest != null)
            {
                // At full scale this is 0.45 × 1.1 = 0.495 degrees of yaw.
                targetUpperChest *= Quaternion.Euler(
                    0f,
                    RandomSign() * GestureChestYaw * 0.45f * scale,
                    0f);
            }

            // Uses scaled deltaTime, so a time scale of 0 freezes the gesture in place.
            while (elapsed < duration && initialized && enabled)
            {
                elapsed += Time.deltaTime;
                // Clamping maps the frame that overshoots the duration to progress 1, where the
                // envelope is back near 0.
                float progress = Mathf.Clamp01(elapsed / duration);
                // A smooth one-shot gesture: the body returns to neutral at
                // the end of the generated motion rather than ping-ponging.
                float envelope = Mathf.Sin(progress * Mathf.PI);
                if (gesture == 0)
                {
                    head.localRotation = Quaternion.Slerp(
                        startHead,
                        targetHead,
                        envelope);
                }
                else if (gesture == 1)
                {
                    chest.localRotation = Quaternion.Slerp(
                        startChest,
                        targetChest,
                        envelope);
                }
                else
                {
                    if (upperChest != null)
                    {
                        upperChest.localRotation = Quaternion.Slerp(
                            startUpperChest,
                            targetUpperChest,
                            envelope);
                    }
                    head.localRotation = Quaternion.Slerp(
                        startHead,
                        targetHead,
                        envelope * 0.7f);
                }
                yield return null;
            }

            // Snapping to rest removes any offset left from the starting pose or from an early
            // exit.
            head.localRotation = headRestRotation;
            chest.localRotation = chestRestRotation;
            if (upperChest != null)
                upperChest.localRotation = upperChestRestRotation;
        }

        IEnumerator RunBlinkLoop()
        {
            while (enabled)
            {
                // Blinks come every 2.4 to 7.1 s; a full blink of close, hold and open lasts
                // roughly 0.14 to 0.27 s.
                yield return new WaitForSeconds(Range(2.4f, 7.1f));
                if (!initialized || blinkBindings.Count == 0 || !enabled)
                    continue;

                float close = Range(0.04f, 0.08f);
                float hold = Range(0.03f, 0.06f);
                float open = Range(0.07f, 0.13f);
                float closeProgress = 0f;
                while (closeProgress < close)
                {
                    // Blend shape weights are on a 0 to 100 scale. The weight is applied before
                    // progress advances, so the first frame applies 0 and the last stays just
                    // below 100.
                    float weight = Mathf.SmoothStep(0f, 100f, closeProgress / close);
                    ApplyBlinkWeight(weight);
                    closeProgress += Time.deltaTime;
                    yield return null;
                }
                yield return new WaitForSeconds(hold);

                float openProgress = 0f;
                while (openProgress < open)
                {
                    float weight = Mathf.SmoothStep(100f, 0f, openProgress / open);
                    ApplyBlinkWeight(weight);
                    openProgress += Time.deltaTime;
                    yield return null;
                }
                // The open loop exits before reaching exactly 0, so this call fully reopens the
                // eyes.
                ApplyBlinkWeight(0f);
            }
        }

        void FindBlinkBlendShapes()
        {
            // Clearing first keeps a repeated call from duplicating bindings.
            blinkBindings.Clear();
            // true includes renderers on inactive children.
            SkinnedMeshRenderer[] renderers = GetComponentsInChildren<SkinnedMeshRenderer>(true);
            foreach (SkinnedMeshRenderer renderer in renderers)
            {
                Mesh mesh = renderer.sharedMesh;
                if (mesh == null)
                    continue;

                for (int index = 0; index < mesh.blendShapeCount; index += 1)
                {
                    string name = mesh.GetBlendShapeName(index);
                    // Prefer the avatar-specific close shape. Keep the binding
                    // silent on avatars that do not expose it rather than
                    // destructively installing shapes into her exported mesh.
                    if (!string.Equals(
                            name,
                            "Fcl_EYE_Close",
                            System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                    // Each matching shape on each renderer gets its own binding, so every mesh
                    // that carries the shape blinks together.
                    blinkBindings.Add(new BlinkBinding(renderer, index));
                }
            }
        }

        void ApplyBlinkWeight(float weight)
        {
            foreach (BlinkBinding binding in blinkBindings)
            {
                if (binding.Renderer != null)
                    binding.Renderer.SetBlendShapeWeight(binding.Index, weight);
            }
        }

        /// <summary>
        /// NextDouble is below 1, so the result lies in [minimum, maximum).
        /// </summary>
        float Range(float minimum, float maximum)
        {
            return Mathf.Lerp(minimum, maximum, (float)random.NextDouble());
        }

        float RandomSign()
        {
            // Returns -1 or 1 with equal odds.
            return random.Next(0, 2) == 0 ? -1f : 1f;
        }

        /// <summary>
        /// Pairs a renderer with the index of its eye-close blend shape.
        /// </summary>
        readonly struct BlinkBinding
        {
            public BlinkBinding(SkinnedMeshRenderer renderer, int index)
            {
                Renderer = renderer;
                Index = index;
            }

            public SkinnedMeshRenderer Renderer { get; }
            public int Index { get; }
        }
    }
}
