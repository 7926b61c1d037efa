/*
 * Implements special egg parts whose effects reach the rest of a contraption. A physics-type egg
 * keeps continuous collision detection and switches its own mass between 1 and 25 by speed. It
 * also scales its joints' break forces with that mass, damps relative velocity against nearby
 * physics eggs through a shared static list, and, when enabled, pulls every contraption rigidbody
 * toward itself. Massless and no-collision eggs record the masses, gravity flags, umbrella
 * multipliers or colliders of their connected component when enabled. They re-pin those values
 * every fixed step, rescanning when the contraption's structure version changes, and restore them
 * when disabled through SetEnabled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

public class Egg : BasePart {
    /// <summary>
    /// Whether this egg's effect is switched on; SetEnabled changes it only when the special-eggs
    /// feature is on and the egg is special.
    /// </summary>
    bool m_enabled;
    /// <summary>
    /// Set in Initialize for part indices 1 through 4 inclusive; touch, SetEnabled, the per-step
    /// effects and PostInitialize all check it.
    /// </summary>
    bool m_isSpecialEgg;

    /// <summary>
    /// Colliders this egg has disabled, re-enabled when it is switched off; the except-connected
    /// type rebuilds this list every fixed step.
    /// </summary>
    List<Collider> m_colliders;
    Dictionary<Rigidbody, bool> m_rigidBodyData;
    /// <summary>
    /// Mass of each rigidbody before the massless effect; null while no massless effect is applied,
    /// so the restore and enforcement code skip it.
    /// </summary>
    Dictionary<Rigidbody, float> m_originalMasses;
    /// <summary>
    /// Epic umbrellas' three multipliers before they were boosted, restored field by field on
    /// disable.
    /// </summary>
    Dictionary<Umbrella, (float FormerForceMultiplier, float FormerLateralForceMultiplier, float FormerSteeringMultiplier)> m_originalUmbrellaOutputs;
    /// <summary>
    /// useGravity of each affected body before it was cleared; filled in both the diagonal and the
    /// non-diagonal massless modes.
    /// </summary>
    Dictionary<Rigidbody, bool> m_originalUseGravity;
    /// <summary>
    /// True for an enabled diagonal massless egg, which clears gravity but leaves masses alone.
    /// </summary>
    bool m_gravityFreeMode;
    /// <summary>
    /// True once a non-diagonal egg has made its component massless; a second egg in the same
    /// component skips applying while one holds this.
    /// </summary>
    bool m_masslessApplied;
    /// <summary>
    /// Shared by every Egg instance so each physics egg's damping pass can find its neighbours;
    /// entries are matched by reference.
    /// </summary>
    private static readonly List<Egg> s_gravityEggs = new List<Egg>();
    /// <summary>
    /// Speed in units per second above which a physics egg's mass becomes kHighSpeedMass, and its
    /// joints' break forces are multiplied by the same 25.
    /// </summary>
    private const float kHighSpeedThreshold = 100f;
    private const float kHighSpeedMass = 25f;
    private const float kNormalMass = 1f;
    private const float kGravityEggHighSpeedJointScale = 25f;
    private const CollisionDetectionMode kGravityEggCollisionDetection = CollisionDetectionMode.ContinuousDynamic;
    // Velocity damping between stock gravity eggs, bringing the pair up to a shared speed each step.
    private const float kGravityEggDampingRadius = 5f;
    private const float kGravityEggDamping = 8f;
    private const float kGravityEggMaxRelativeSpeed = 40f;
    /// <summary>
    /// Breakpoints for RadialEnvelope: near growth up to 150, a log blend from 150 to 200, a fade
    /// to zero at 300.
    /// </summary>
    private const float kGravityFalloffNearRadius = 150f;
    private const float kGravityFalloffFarRadius = 200f;
    private const float kGravityFalloffZeroRadius = 300f;
    private const float kGravityFalloffNearDrop = 0.5f;
    private const float kGravityFalloffFarPower = 4f;
    private const float kGravityFalloffZeroPower = 2f;
    /// <summary>
    /// Extra multiplier on every gravity pull, doubling the computed force.
    /// </summary>
    private const float kGravityEggDriveGain = 2f;
    /// <summary>
    /// Mass given to each body under the massless effect, instead of zeroing it.
    /// </summary>
    private const float kMasslessMass = 0.2f;
    private const float kMasslessUmbrellaLiftMultiplier = 10f;
    private const float kMasslessUmbrellaLateralForceMultiplier = 5f;
    private const float kMasslessUmbrellaSteeringMultiplier = 10f;
    bool m_highSpeedActive;
    /// <summary>
    /// Tracks the BeforeSimulation subscription, so FixedUpdate can subscribe later if the physics
    /// manager did not exist at OnEnable.
    /// </summary>
    bool m_hooksRegistered;
    /// <summary>
    /// Starts at -1, so the first enforcement pass rescans the contraption.
    /// </summary>
    int m_effectStructureVersion = -1;
    /// <summary>
    /// Per joint, the break force before high-speed scaling, so repeated scaling never compounds.
    /// </summary>
    Dictionary<Joint, float> m_highSpeedBaseBreakForces;

    public override bool CanBeEnclosed() {
        return true;
    }

    public override void Awake() {
        base.Awake();
        if (customPartIndex == (int)EggManager.EggType.Physics) {
            // Physics eggs get the strongest joint connection setting before continuous collision
            // detection is applied.
            m_jointConnectionStrength = JointConnectionStrength.HighlyExtreme;
            // Fast collisions, so an egg cannot pass through the terrain or another part.
            ApplyContinuousCollisionDetection();
        }
    }

    private void OnEnable() {
        // OnEnable and OnDisable pair the simulation hook and the static list, so a disabled egg
        // neither adjusts its mass nor is damped by others.
        RegisterPhysicsHooks(true);
        if (customPartIndex == (int)EggManager.EggType.Physics) {
            RegisterGravityEgg(this);
        }
    }

    private void OnDisable() {
        RegisterPhysicsHooks(false);
        UnregisterGravityEgg(this);
    }

    private void RegisterPhysicsHooks(bool register) {
        // Only physics eggs hook in, and nothing happens if the manager does not exist yet;
        // EnsurePhysicsHooks retries each fixed step.
        if (customPartIndex != (int)EggManager.EggType.Physics || INPhysicsManager.Instance == null) {
            return;
        }
        // Unsubscribing first means repeated registration never leaves two handlers attached;
        // removing an absent C# delegate is a no-op.
        INPhysicsManager.Instance.BeforeSimulation -= OnBeforeSimulation;
        m_hooksRegistered = false;
        if (register) {
            INPhysicsManager.Instance.BeforeSimulation += OnBeforeSimulation;
            m_hooksRegistered = true;
        }
    }

    private void EnsurePhysicsHooks() {
        if (!m_hooksRegistered) {
            RegisterPhysicsHooks(true);
        }
    }

    private static void RegisterGravityEgg(Egg egg) {
        // FixedUpdate calls this every step, so the reference scan keeps each egg listed once.
        for (int i = 0; i < s_gravityEggs.Count; i++) {
            if (object.ReferenceEquals(s_gravityEggs[i], egg)) {
                return;
            }
        }
        s_gravityEggs.Add(egg);
    }

    private static void UnregisterGravityEgg(Egg egg) {
        for (int i = s_gravityEggs.Count - 1; i >= 0; i--) {
            Egg e = s_gravityEggs[i];
            // Unity's overloaded == makes destroyed eggs compare equal to null, so this also
            // purges stale entries left by other eggs.
            if (object.ReferenceEquals(e, egg) || e == null) {
                s_gravityEggs.RemoveAt(i);
            }
        }
    }

    private void ApplyContinuousCollisionDetection() {
        if (customPartIndex != (int)EggManager.EggType.Physics || rigidbody == null) {
            return;
        }
        // Writes only on change, since this runs from several places each step.
        if (rigidbody.collisionDetectionMode != kGravityEggCollisionDetection) {
            rigidbody.collisionDetectionMode = kGravityEggCollisionDetection;
        }
    }
// Joint break forces scale with this egg's mass whenever high-speed mass is active.
    private void ApplyHighSpeedJointStrength(bool highSpeedMass) {
        // Walks every joint of the contraption and touches only those with this egg on either
        // side.
        var contraption = this.contraption;
        if (contraption == null) {
            return;
        }
        if (m_highSpeedBaseBreakForces == null) {
            m_highSpeedBaseBreakForces = new Dictionary<Joint, float>();
        }
        float massMultiplier = highSpeedMass ? kHighSpeedMass : kNormalMass;
        // A multiplier of 1 means restoring: break forces go back to their recorded base and the
        // record is cleared.
        bool restoring = Mathf.Approximately(massMultiplier, kNormalMass);
        var joints = contraption.JointMap;
        for (int i = 0; i < joints.Count; i++) {
            var connection = joints[i];
            if (connection.joint == null || (connection.partA != this && connection.partB != this)) {
                continue;
            }
            // Always scale from the stock break force rather than the current one.
            float baseBreakForce;
            if (!m_highSpeedBaseBreakForces.TryGetValue(connection.joint, out baseBreakForce)) {
                // If a neighbouring egg already recorded this shared joint, its base is reused, so
                // a force that egg already multiplied is not taken as the base and scaled again.
                var otherEgg = (connection.partA == this ? connection.partB : connection.partA) as Egg;
                if (restoring || otherEgg == null || otherEgg.m_highSpeedBaseBreakForces == null
                        || !otherEgg.m_highSpeedBaseBreakForces.TryGetValue(connection.joint, out baseBreakForce)) {
                    baseBreakForce = connection.joint.breakForce;
                }
                m_highSpeedBaseBreakForces.Add(connection.joint, baseBreakForce);
            }
            // With a recorded base of 1000, high speed writes 25000 every step rather than
            // multiplying again; returning to normal speed writes 1000.
            connection.joint.breakForce = baseBreakForce * massMultiplier;
        }
        // Clearing after a restore means the next high-speed spell records fresh base forces.
        if (restoring && m_highSpeedBaseBreakForces.Count > 0) {
            m_highSpeedBaseBreakForces.Clear();
        }
    }

    /// <summary>
    /// Returns a dimensionless scale for the gravity pull at a distance. The pull itself falls as
    /// 1/d², so the near range multiplies by (d/inner)² to partly cancel that.
    /// </summary>
    private static float RadialEnvelope(float distance, float innerRadius) {
        float clampedInner = Mathf.Max(innerRadius, 0.0001f);
        // Distances inside the inner radius use the inner radius, so nearby bodies feel a constant
        // envelope value.
        float clampedDistance = Mathf.Max(distance, clampedInner);
        if (clampedDistance >= kGravityFalloffZeroRadius) {
            return 0f;
        }
        // With inner radius 10: distance 10 gives 1·(1−0.5·10/150) ≈ 0.967, and distance 150 gives
        // 225·0.5 = 112.5.
        float nearScale = (clampedDistance / clampedInner) * (clampedDistance / clampedInner)
            * (1f - kGravityFalloffNearDrop * Mathf.Clamp01(clampedDistance / kGravityFalloffNearRadius));
        if (clampedDistance <= kGravityFalloffNearRadius) {
            return nearScale;
        }
        // Equals nearScale at 150 (112.5 for inner 10), then falls as (d/150)^-2, giving about
        // 63.3 at 200.
        float baseScale = (kGravityFalloffNearRadius / clampedInner) * (kGravityFalloffNearRadius / clampedInner)
            * kGravityFalloffNearDrop * Mathf.Pow(clampedDistance / kGravityFalloffNearRadius, -kGravityFalloffZeroPower);
        if (clampedDistance <= kGravityFalloffFarRadius) {
            float t = Mathf.SmoothStep(0f, 1f,
                Mathf.InverseLerp(kGravityFalloffNearRadius, kGravityFalloffFarRadius, clampedDistance));
            // Smooth geometric blend from nearScale toward baseScale across 150 to 200; both are
            // positive here, so the logs are defined.
            return Mathf.Exp(Mathf.Lerp(Mathf.Log(nearScale), Mathf.Log(baseScale), t));
        }
        float normalized = (kGravityFalloffZeroRadius - clampedDistance)
            / (kGravityFalloffZeroRadius - kGravityFalloffFarRadius);
        // Quadratic fade to zero at 300: with inner 10, distance 250 gives 40.5·0.25 ≈ 10.1.
        return baseScale * Mathf.Pow(normalized, kGravityFalloffZeroPower);
    }

    /// <summary>
    /// Pushes each nearby physics-egg pair toward a common planar velocity using equal and opposite
    /// forces, so the pair's combined momentum is unchanged.
    /// </summary>
    private void ApplyGravityEggDamping() {
        Rigidbody body = rigidbody;
        if (body == null || body.isKinematic) {
            return;
        }
        float dt = Time.fixedDeltaTime;
        if (dt <= 0f) {
            return;
        }

        int selfId = GetInstanceID();
        Vector3 selfPosition = body.position;
        Vector3 selfVelocity = body.velocity;
        float selfMass = body.mass;
        if (selfMass <= 0f) {
            return;
        }
        float radiusSqr = kGravityEggDampingRadius * kGravityEggDampingRadius;

        for (int i = 0; i < s_gravityEggs.Count; i++) {
            Egg other = s_gravityEggs[i];
            if (other == null || other.customPartIndex != (int)EggManager.EggType.Physics || other == this) {
                continue;
            }
            // Each unordered pair is handled once: by the egg with the lower instance ID.
            if (other.GetInstanceID() < selfId) {
                continue;
            }
            // A pair is skipped only when neither egg has its effect enabled.
            if (!m_enabled && !other.m_enabled) {
                continue;
            }
            Rigidbody otherBody = other.rigidbody;
            if (otherBody == null || otherBody.isKinematic) {
                continue;
            }
            Vector3 offset = otherBody.position - selfPosition;
            // Only x and y are considered, both for distance and for relative velocity.
            offset.z = 0f;
            if (offset.sqrMagnitude > radiusSqr) {
                continue;
            }

            Vector3 relativeVelocity = otherBody.velocity - selfVelocity;
            relativeVelocity.z = 0f;
            float speed = relativeVelocity.magnitude;
            if (speed < 0.0001f) {
                continue;
            }

            // With a 0.02 s step, transfer is 0.16, removing 16% of the relative speed each step.
            float transfer = kGravityEggDamping * dt;
            if (speed > kGravityEggMaxRelativeSpeed) {
                // Above 40 units per second the transfer grows so relative speed is capped: at 80
                // it becomes 0.5, leaving 40 after the step.
                transfer = Mathf.Max(transfer, 1f - (kGravityEggMaxRelativeSpeed / speed));
            }
            transfer = Mathf.Min(transfer, 1f);

            // Speed converges on (m_a * v_a + m_b * v_b) / (m_a + m_b); each body's share is
            // proportional to the OTHER body's mass.
            float otherMass = otherBody.mass;
            float pairMass = selfMass + otherMass;
            if (otherMass <= 0f || pairMass <= 0f) {
                continue;
            }
            // Reduced mass; spread over dt as a force, self gains
            // relativeVelocity·transfer·m_other/(m_a+m_b) and the other loses the matching share,
            // so relative speed shrinks by the factor (1−transfer).
            float effectiveMass = selfMass * otherMass / pairMass;
            Vector3 impulse = relativeVelocity * (transfer * effectiveMass);
            body.AddForce(impulse / dt, ForceMode.Force);
            otherBody.AddForce(-impulse / dt, ForceMode.Force);
        }
    }

    /// <summary>
    /// Runs through the physics manager's BeforeSimulation event, so the speed-based mass is set
    /// before the solver uses it.
    /// </summary>
    private void OnBeforeSimulation() {
        if (customPartIndex != (int)EggManager.EggType.Physics || rigidbody == null) {
            return;
        }

        ApplyContinuousCollisionDetection();

        float speed = rigidbody.velocity.magnitude;
        // Speed above 100 sets mass 25, otherwise 1; FixedUpdate repeats the same rule.
        m_highSpeedActive = speed > kHighSpeedThreshold;
        float targetMass = m_highSpeedActive ? kHighSpeedMass : kNormalMass;
        if (!Mathf.Approximately(rigidbody.mass, targetMass)) {
            rigidbody.mass = targetMass;
        }
    }

    public override void EnsureRigidbody() {
        base.EnsureRigidbody();
        if (customPartIndex == (int)EggManager.EggType.Physics) {
            // Physics eggs start at mass 1 whenever the rigidbody is created.
            rigidbody.mass = kNormalMass;
            ApplyContinuousCollisionDetection();
        }
    }

    public override void Initialize() {
        base.Initialize();
        if (customPartIndex == (int)EggManager.EggType.Physics) {
            rigidbody.mass = kNormalMass;
            m_highSpeedActive = false;
            ApplyContinuousCollisionDetection();
            // Subscribes again after initialization; unsubscribing first inside
            // RegisterPhysicsHooks prevents a duplicate handler.
            RegisterPhysicsHooks(true);
        }
        m_isSpecialEgg = customPartIndex >= 1 && customPartIndex <= 4;
    }

    protected override void OnTouch() {
        if (INSettings.GetBool(INFeature.SpecialEggs) && m_isSpecialEgg) {
            // Each touch flips the effect; SetEnabled ignores the call when the feature is off.
            SetEnabled(!m_enabled);
        }
    }

    public override void SetEnabled(bool enabled) {
        // Requesting the current state returns at once, so repeated calls do nothing.
        if (!INSettings.GetBool(INFeature.SpecialEggs) || !m_isSpecialEgg || m_enabled == enabled) {
            return;
        }
        m_enabled = enabled;

        switch (customPartIndex) {
            case (int)EggManager.EggType.AllMassless:

                if (m_enabled) {
                    // Diagonal rotations clear gravity only; other rotations also lower masses and
                    // boost Epic umbrellas, unless a diagonal or an already-applied egg exists in
                    // the component.
                    if (IsDiagonalRotation()) {
                        // Diagonal eggs only disable gravity for the connected parts.
                        m_gravityFreeMode = true;
                        // Sibling non-diagonal eggs are toggled off and on; on re-enable they see
                        // this diagonal egg and skip their own massless step, so their changes are
                        // undone.
                        ReevaluateSiblingMasslessEggs();
                        ApplyGravityFreeMode();
                    } else if (!HasEnabledDiagonalMasslessEgg() && !HasEnabledAppliedMasslessEgg()) {

                        ApplyGravityFreeMode();
                        m_originalMasses = new Dictionary<Rigidbody, float>();
                        m_originalUmbrellaOutputs = new Dictionary<Umbrella, (float, float, float)>();
                        // Enable masslessness for all parts in the connected component
                        foreach (var part in contraption.Parts) {
                            if (part.ConnectedComponent == ConnectedComponent) {
                                // Epic umbrellas keep their mass and get fixed boosted
                                // multipliers; lower-tier umbrellas are left unchanged.
                                if (part is Umbrella umbrella) {
                                    if (umbrella.m_partTier == PartTier.Epic) {
                                        m_originalUmbrellaOutputs[umbrella] = (umbrella.m_forceMultiplier, umbrella.m_lateralForceMultiplier, umbrella.m_steeringMultiplier);
                                        umbrella.m_forceMultiplier = kMasslessUmbrellaLiftMultiplier;
                                        umbrella.m_lateralForceMultiplier = kMasslessUmbrellaLateralForceMultiplier;
                                        umbrella.m_steeringMultiplier = kMasslessUmbrellaSteeringMultiplier;
                                    }
                                } else if (!(part is PoweredUmbrella)) {
                                    foreach (var rb in part.GetRigidbodies()) {
                                        m_originalMasses.Add(rb, rb.mass);
                                        rb.mass = kMasslessMass;
                                    }
                                }
                            }
                        }
                        m_masslessApplied = true;
                    }
                }
                // Restoring replays the three records and skips destroyed keys; a record is nulled
                // afterwards so a second disable finds nothing to restore.
                if (!m_enabled) {
                    // Restore all parts that were rendered massless
                    if (m_originalMasses != null) {
                        foreach (var kvp in m_originalMasses) {
                            var rb = kvp.Key;
                            if (rb != null) {
                                rb.mass = kvp.Value;
                            }
                        }
                        m_originalMasses = null;
                    }
                    if (m_originalUmbrellaOutputs != null) {
                        foreach (var kvp in m_originalUmbrellaOutputs) {
                            var umbrella = kvp.Key;
                            if (umbrella != null) {
                                umbrella.m_forceMultiplier = kvp.Value.FormerForceMultiplier;
                                umbrella.m_lateralForceMultiplier = kvp.Value.FormerLateralForceMultiplier;
                                umbrella.m_steeringMultiplier = kvp.Value.FormerSteeringMultiplier;
                            }
                        }
                        m_originalUmbrellaOutputs = null;
                    }
                    if (m_originalUseGravity != null) {
                        foreach (var kvp in m_originalUseGravity) {
                            if (kvp.Key != null) {
                                kvp.Key.useGravity = kvp.Value;
                            }
                        }
                        m_originalUseGravity = null;
                    }
                    // After an active egg switches off, enabled siblings re-run enabling; the
                    // first one able to apply takes over, and later ones find it applied and skip.
                    bool wasActive = m_gravityFreeMode || m_masslessApplied;
                    m_gravityFreeMode = false;
                    m_masslessApplied = false;
                    if (wasActive) {
                        ReevaluateSiblingMasslessEggs();
                    }
                }
                break;
            case (int)EggManager.EggType.NoCollision:
                if (!m_enabled) {
                    // Restore collisions for colliders that were disabled
                    foreach (var c in m_colliders) {
                        if (c != null) {
                            c.enabled = true;
                        }
                    }
                } else {
                    // Disable collisions for connected parts
                    m_colliders = new List<Collider>();
                    // The disabled colliders are recorded so switching off re-enables exactly
                    // them.
                    foreach (var collider in INContraption.Instance.GetComponents<Collider>()) {
                        if (collider.attachedRigidbody != null) {
                            var part = collider.attachedRigidbody.GetComponent<BasePart>();
                            if (part != null && part.ConnectedComponent == ConnectedComponent) {
                                collider.enabled = false;
                                m_colliders.Add(collider);
                            }
                        }
                    }
                    return;
                }
                break;
            case (int)EggManager.EggType.NoCollisionExceptConnected:
                if (!m_enabled) {
                    // Restore collisions for colliders that were disabled
                    foreach (var c in m_colliders) {
                        if (c != null) {
                            c.enabled = true;
                        }
                    }
                } else {
                    // The list starts empty; FixedUpdate fills it by distance every step.
                    m_colliders = new List<Collider>();
                }
                break;
        }
    }
   
    private bool IsDiagonalRotation() {
        // True for the four diagonal grid rotations.
        var r = m_gridRotation;
        return r == GridRotation.UpLeft || r == GridRotation.DownLeft || r == GridRotation.DownRight || r == GridRotation.UpRight;
    }

    /// <summary>
    /// Starts a fresh record each call, so gravity flags saved by an earlier call are replaced.
    /// </summary>
    private void ApplyGravityFreeMode() {
        m_originalUseGravity = new Dictionary<Rigidbody, bool>();
        foreach (var part in contraption.Parts) {
            if (part.ConnectedComponent == ConnectedComponent) {
                foreach (var rb in part.GetRigidbodies()) {
                    if (rb == null) {
                        continue;
                    }
                    m_originalUseGravity[rb] = rb.useGravity;
                    rb.useGravity = false;
                }
            }
        }
    }

    /// <summary>
    /// Both lookups exclude this egg and consider only massless eggs in the same connected
    /// component.
    /// </summary>
    private bool HasEnabledDiagonalMasslessEgg() {
        if (contraption == null) {
            return false;
        }
        foreach (var part in contraption.Parts) {
            if (part == this || part.ConnectedComponent != ConnectedComponent) {
                continue;
            }
            var egg = part as Egg;
            if (egg != null && egg.customPartIndex == (int)EggManager.EggType.AllMassless && egg.m_enabled && egg.IsDiagonalRotation()) {
                return true;
            }
        }
        return false;
    }

    private bool HasEnabledAppliedMasslessEgg() {
        if (contraption == null) {
            return false;
        }
        foreach (var part in contraption.Parts) {
            if (part == this || part.ConnectedComponent != ConnectedComponent) {
                continue;
            }
            var egg = part as Egg;
            if (egg != null && egg.customPartIndex == (int)EggManager.EggType.AllMassless && egg.m_enabled && egg.m_masslessApplied) {
                return true;
            }
        }
        return false;
    }

    private void ReevaluateSiblingMasslessEggs() {
        if (contraption == null) {
            return;
        }
        foreach (var part in contraption.Parts) {
            if (part == this || part.ConnectedComponent != ConnectedComponent) {
                continue;
            }
            var egg = part as Egg;
            if (egg != null && egg.customPartIndex == (int)EggManager.EggType.AllMassless && egg.m_enabled && !egg.m_gravityFreeMode) {
                // Toggling off restores the sibling's changes; toggling on re-runs its mode choice
                // under the current state.
                egg.SetEnabled(false);
                egg.SetEnabled(true);
            }
        }
    }

    private void FixedUpdate() {
        // The enforcement runs first, every step, for massless and no-collision eggs holding an
        // active effect.
        if (IsContraptionEffectActive()) {
            EnforceEffectPriority();
        }

        // Modified-physics effect: continuous collision detection plus a velocity-scaled mass.
        if (customPartIndex == (int)EggManager.EggType.Physics && rigidbody != null) {
            // Re-run every step, so registration, collision mode, mass and joint scaling recover
            // if something else changed them.
            EnsurePhysicsHooks();
            ApplyContinuousCollisionDetection();
            RegisterGravityEgg(this);
            m_highSpeedActive = rigidbody.velocity.magnitude > kHighSpeedThreshold;
            float desiredMass = m_highSpeedActive ? kHighSpeedMass : kNormalMass;
            if (!Mathf.Approximately(rigidbody.mass, desiredMass)) {
                rigidbody.mass = desiredMass;
            }
            ApplyHighSpeedJointStrength(desiredMass > kNormalMass);
            ApplyGravityEggDamping();
        }

        // The remainder is the egg's own enabled effect.
        if (!INSettings.GetBool(INFeature.SpecialEggs) || !m_isSpecialEgg || !contraption || !contraption.IsRunning || !m_enabled) {
            return;
        }
        switch (customPartIndex) {
            case (int)EggManager.EggType.Physics:
                Rigidbody thisRb = rigidbody;
                float thisMass = thisRb.mass;
                Vector3 thisPosition = thisRb.position;
                float force = INSettings.GetFloat(INFeature.GravityEggForce);
                float innerRadius = INSettings.GetFloat(INFeature.GravityEggInnerRadius);
                float outerRadius = INSettings.GetFloat(INFeature.GravityEggOuterRadius);
                // Pull on each contraption body points toward the egg in x and y; with magnitude
                // force·m_egg·m_body·envelope/d² times 2, since the (x, y) vector has length d.
                foreach (Rigidbody rb in INContraption.Instance.GetComponentsList<Rigidbody>()) {
                    Vector3 bodyPosition = rb.position;
                    float x = thisPosition.x - bodyPosition.x;
                    float y = thisPosition.y - bodyPosition.y;
                    float distance = Mathf.Sqrt(x * x + y * y);
                    if (distance < outerRadius) {
                        float radialScale = RadialEnvelope(distance, innerRadius);
                        if (radialScale <= 0f) {
                            continue;
                        }
                        // Inside the inner radius the cube uses the inner radius, so the pull
                        // weakens toward the centre instead of growing without bound.
                        float attractionDistance = distance > innerRadius ? distance : innerRadius;
                        float attraction = (force / (attractionDistance * attractionDistance * attractionDistance)) * thisMass * rb.mass * radialScale;
                        rb.AddForce(kGravityEggDriveGain * new Vector3(attraction * x, attraction * y), ForceMode.Force);
                    }
                }
                break;
            case (int)EggManager.EggType.NoCollisionExceptConnected:
                // Update collisions every tick as parts come close or move away
                Vector3 eggPos = base.transform.position;
                foreach (var c in m_colliders) {
                    if (c != null) {
                        Vector3 pos = c.transform.position;
                        float dx = pos.x - eggPos.x;
                        float dy = pos.y - eggPos.y;
                        // Squared distances avoid a square root: 8² = 64.
                        if (dx * dx + dy * dy >= 8f * 8f) {
                            c.enabled = true;
                        }
                    }
                }
                m_colliders.Clear();
                foreach (var collider in INContraption.Instance.GetComponentsList<Collider>()) {
                    Vector3 pos = collider.transform.position;
                    float dx = pos.x - eggPos.x;
                    float dy = pos.y - eggPos.y;
                    if (dx * dx + dy * dy < 8f * 8f) {
                        collider.enabled = false;
                        m_colliders.Add(collider);
                    }
                }
                break;
        }
    }

    /// <summary>True while this egg enforces a contraption-wide effect every tick.</summary>
    protected virtual bool IsContraptionEffectActive() {
        // Only massless and no-collision eggs report an active effect here; other special types
        // return false.
        if (!INSettings.GetBool(INFeature.SpecialEggs) || !m_isSpecialEgg || contraption == null) {
            return false;
        }
        switch (customPartIndex) {
            case (int)EggManager.EggType.AllMassless:
                // An enabled massless egg that was blocked by a sibling holds neither flag and is
                // not enforced.
                return m_enabled && (m_masslessApplied || m_gravityFreeMode);
            case (int)EggManager.EggType.NoCollision:
                return m_enabled && m_colliders != null;
            default:
                return false;
        }
    }

    /// <summary>
    /// Keeps a contraption-wide effect pinned to this egg.
    /// </summary>
    protected virtual void EnforceEffectPriority() {
        Contraption contraption = this.contraption;
        if (contraption == null) {
            return;
        }
        int structureVersion = contraption.StructureVersion;
        // The contraption is rescanned only when its structure version changes; other steps just
        // re-pin recorded values.
        bool rescan = structureVersion != m_effectStructureVersion;
        if (rescan) {
            m_effectStructureVersion = structureVersion;
        }
        switch (customPartIndex) {
            case (int)EggManager.EggType.AllMassless:
                EnforceMasslessPriority(rescan);
                break;
            case (int)EggManager.EggType.NoCollision:
                EnforceNoCollisionPriority(rescan);
                break;
        }
    }

    private void EnforceMasslessPriority(bool rescan) {
        // The holding egg re-pins mass 0.2 on every recorded body each step, overriding any other
        // change.
        if (m_masslessApplied) {
            if (rescan) {
                AdoptMasslessParts();
            }
            if (m_originalMasses != null) {
                foreach (var entry in m_originalMasses) {
                    Rigidbody body = entry.Key;
                    if (body != null && !Mathf.Approximately(body.mass, kMasslessMass)) {
                        body.mass = kMasslessMass;
                    }
                }
            }
        } else if (m_gravityFreeMode && rescan) {
            AdoptGravityFreeParts();
        }
        // Gravity and umbrella values are re-pinned each step for whichever records exist.
        if (m_originalUseGravity != null) {
            foreach (var entry in m_originalUseGravity) {
                Rigidbody body = entry.Key;
                if (body != null && body.useGravity) {
                    body.useGravity = false;
                }
            }
        }
        if (m_originalUmbrellaOutputs != null) {
            foreach (var entry in m_originalUmbrellaOutputs) {
                Umbrella umbrella = entry.Key;
                if (umbrella == null) {
                    continue;
                }
                if (!Mathf.Approximately(umbrella.m_forceMultiplier, kMasslessUmbrellaLiftMultiplier)) {
                    umbrella.m_forceMultiplier = kMasslessUmbrellaLiftMultiplier;
                }
                if (!Mathf.Approximately(umbrella.m_lateralForceMultiplier, kMasslessUmbrellaLateralForceMultiplier)) {
                    umbrella.m_lateralForceMultiplier = kMasslessUmbrellaLateralForceMultiplier;
                }
                if (!Mathf.Approximately(umbrella.m_steeringMultiplier, kMasslessUmbrellaSteeringMultiplier)) {
                    umbrella.m_steeringMultiplier = kMasslessUmbrellaSteeringMultiplier;
                }
            }
        }
    }

    private void EnforceNoCollisionPriority(bool rescan) {
        if (m_colliders == null) {
            return;
        }
        if (rescan) {
            AdoptNoCollisionColliders();
        }
        // Iterating backwards lets destroyed colliders be removed without skipping entries.
        for (int i = m_colliders.Count - 1; i >= 0; i--) {
            Collider c = m_colliders[i];
            if (c == null) {
                m_colliders.RemoveAt(i);
            } else if (c.enabled) {
                c.enabled = false;
            }
        }
    }

    private void AdoptMasslessParts() {
        Contraption contraption = this.contraption;
        // Requires the records made when the effect was enabled; without them nothing is adopted.
        if (contraption == null || m_originalMasses == null || m_originalUseGravity == null) {
            return;
        }
        PruneDestroyedMassEntries();
        foreach (var part in contraption.Parts) {
            if (part == null || part.ConnectedComponent != ConnectedComponent) {
                continue;
            }
            if (part is Umbrella umbrella) {
                if (umbrella.m_partTier == PartTier.Epic && m_originalUmbrellaOutputs != null
                        && !m_originalUmbrellaOutputs.ContainsKey(umbrella)) {
                    // Newly found Epic umbrellas are recorded here; the enforcement loop then sets
                    // their boosted values.
                    m_originalUmbrellaOutputs[umbrella] = (umbrella.m_forceMultiplier, umbrella.m_lateralForceMultiplier, umbrella.m_steeringMultiplier);
                }
                continue;
            }
            if (part is PoweredUmbrella) {
                continue;
            }
            foreach (var rb in part.GetRigidbodies()) {
                if (rb == null) {
                    continue;
                }
                if (!m_originalMasses.ContainsKey(rb)) {
                    // A body already at the massless value records the part's stock mass instead.
                    m_originalMasses.Add(rb, Mathf.Approximately(rb.mass, kMasslessMass) ? part.m_mass : rb.mass);
                }
                if (!m_originalUseGravity.ContainsKey(rb)) {
                    m_originalUseGravity.Add(rb, rb.useGravity);
                }
                rb.mass = kMasslessMass;
                rb.useGravity = false;
            }
        }
    }

    private void AdoptGravityFreeParts() {
        Contraption contraption = this.contraption;
        if (contraption == null || m_originalUseGravity == null) {
            return;
        }
        PruneDestroyedMassEntries();
        foreach (var part in contraption.Parts) {
            if (part == null || part.ConnectedComponent != ConnectedComponent) {
                continue;
            }
            foreach (var rb in part.GetRigidbodies()) {
                if (rb == null) {
                    continue;
                }
                if (!m_originalUseGravity.ContainsKey(rb)) {
                    m_originalUseGravity.Add(rb, rb.useGravity);
                }
                rb.useGravity = false;
            }
        }
    }

    private void AdoptNoCollisionColliders() {
        if (INContraption.Instance == null || m_colliders == null) {
            return;
        }
        // Scans the same components as the initial disable and keeps the list free of duplicates.
        foreach (var collider in INContraption.Instance.GetComponents<Collider>()) {
            if (collider == null || collider.attachedRigidbody == null) {
                continue;
            }
            BasePart part = collider.attachedRigidbody.GetComponent<BasePart>();
            if (part != null && part.ConnectedComponent == ConnectedComponent) {
                if (!m_colliders.Contains(collider)) {
                    m_colliders.Add(collider);
                }
                collider.enabled = false;
            }
        }
    }

    /// <summary>
    /// Scratch lists reused across calls and cleared before and after use, to avoid allocating each
    /// time.
    /// </summary>
    private static readonly List<Rigidbody> s_pruneBodies = new List<Rigidbody>();
    private static readonly List<Umbrella> s_pruneUmbrellas = new List<Umbrella>();

    // Destroyed parts leave dead keys behind.
    private void PruneDestroyedMassEntries() {
        if (m_originalMasses != null) {
            s_pruneBodies.Clear();
            foreach (var entry in m_originalMasses) {
                if (entry.Key == null) {
                    s_pruneBodies.Add(entry.Key);
                }
            }
            for (int i = 0; i < s_pruneBodies.Count; i++) {
                m_originalMasses.Remove(s_pruneBodies[i]);
            }
            s_pruneBodies.Clear();
        }
        if (m_originalUseGravity != null) {
            s_pruneBodies.Clear();
            foreach (var entry in m_originalUseGravity) {
                if (entry.Key == null) {
                    s_pruneBodies.Add(entry.Key);
                }
            }
            for (int i = 0; i < s_pruneBodies.Count; i++) {
                m_originalUseGravity.Remove(s_pruneBodies[i]);
            }
            s_pruneBodies.Clear();
        }
        if (m_originalUmbrellaOutputs != null) {
            s_pruneUmbrellas.Clear();
            foreach (var entry in m_originalUmbrellaOutputs) {
                if (entry.Key == null) {
                    s_pruneUmbrellas.Add(entry.Key);
                }
            }
            for (int i = 0; i < s_pruneUmbrellas.Count; i++) {
                m_originalUmbrellaOutputs.Remove(s_pruneUmbrellas[i]);
            }
            s_pruneUmbrellas.Clear();
        }
    }

    public override void PostInitialize() {
        if (INSettings.GetBool(INFeature.SpecialEggs) && m_isSpecialEgg) {
            switch (customPartIndex) {
                case (int)EggManager.EggType.Physics:
                    // Both physics and effect eggs report one one-shot part in their effect
                    // direction to the contraption.
                    contraption.ChangeOneShotPartAmount(m_partType, EffectDirection(), 1);
                    rigidbody.mass = INSettings.GetFloat(INFeature.GravityEggMass);
                    break;
                case (int)EggManager.EggType.AllMassless:
                case (int)EggManager.EggType.NoCollision:
                case (int)EggManager.EggType.NoCollisionExceptConnected:
                    contraption.ChangeOneShotPartAmount(m_partType, EffectDirection(), 1);
                    // OnTouch flips the enabled state, so an egg that starts off begins its effect
                    // here.
                    OnTouch();
                    break;
            }
        }
    }

    public override bool IsEnabled() {
        // Reports enabled only while the special-eggs feature is on, whatever m_enabled holds.
        return INSettings.GetBool(INFeature.SpecialEggs) && m_enabled;
    }

}
