/*
 * Harmony patches that change how the snatcher enemy and its visuals behave while the local player
 * controls it. Each patch leaves the game's own behaviour alone unless OmniPossessionManager
 * reports effective control and the patched instance is the possessed enemy object. For the
 * possessed snatcher, prefixes return false to skip AI rotation, reactions, jumps and ceiling
 * drops and to force boolean answers. Postfixes overwrite outputs such as gait speeds from move
 * input, throw impulse from the camera, and fallback ceiling points and jump forces. Input, stance
 * and aim come from SnatcherController statics, and private game members are reached through
 * reflection handles cached in static fields on first use.
 */
using BepInEx;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using UnityEngine;
using UnityEngine.AI;
using UnityEngine.Audio;

namespace RepoOmniPossession
{
    /// <summary>
    /// Patches the visuals' speed measurement so that, while the possessed snatcher is being
    /// steered, gait and locomotion values come from player input instead of what the tick measured
    /// from motion.
    /// </summary>
    [HarmonyPatch]
    public class EnemySnatcherVisualsMeasureSpeedPatch
    {
        /// <summary>
        /// Set by TargetMethod. Harmony calls TargetMethod before it applies the patch, so Postfix
        /// can rely on this type being resolved.
        /// </summary>
        private static System.Type t_visuals;
        /// <summary>
        /// A null value here marks the whole group of visuals handles below as not yet looked up;
        /// all of them are filled in the same pass.
        /// </summary>
        private static System.Reflection.FieldInfo f_enemySnatcher;
        private static System.Reflection.FieldInfo f_gaitLegs;
        private static System.Reflection.FieldInfo f_currentSpeed, f_currentSpeedVelocity;
        private static System.Reflection.FieldInfo f_frontSpeed, f_backSpeed;
        private static System.Reflection.FieldInfo f_locomotionRawSpeed, f_locomotionVelocity, f_locomotionYawRate;
        private static System.Reflection.FieldInfo f_isMoving, f_moveStartTimer, f_brakingTimer, f_stopSpeedLowTimer;
        /// <summary>
        /// Invoked by reflection with no arguments on every steered tick.
        /// </summary>
        private static System.Reflection.MethodInfo m_cancelStopTransition;
        /// <summary>
        /// Leg handles are taken from the runtime type of the first non-null leg and reused for
        /// every later leg, so all legs are treated as sharing one type.
        /// </summary>
        private static System.Reflection.FieldInfo f_legVel, f_legSpeed, f_legDirSmoothed;

        /// <summary>
        /// The visuals type is found by name in the assembly that holds EnemySnatcher, so no
        /// compile-time reference to it is needed.
        /// </summary>
        static MethodBase TargetMethod()
        {
            t_visuals = typeof(EnemySnatcher).Assembly.GetType("EnemySnatcherVisuals");
            return t_visuals?.GetMethod("MeasureSpeedTick",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        /// <summary>
        /// Runs after the original tick, so every value written here replaces what the tick
        /// computed for this frame.
        /// </summary>
        private static void Postfix(object __instance)
        {
            if (__instance == null) return;
            // All later reflection work is skipped unless the player actually holds control.
            if (!OmniPossessionManager.HasEffectiveControl) return;

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            if (f_enemySnatcher == null)
            {
                f_enemySnatcher = t_visuals.GetField("enemySnatcher", flags);
                f_gaitLegs = t_visuals.GetField("gaitLegs", flags);
                f_currentSpeed = t_visuals.GetField("currentSpeed", flags);
                f_currentSpeedVelocity = t_visuals.GetField("currentSpeedVelocity", flags);
                f_frontSpeed = t_visuals.GetField("frontSpeed", flags);
                f_backSpeed = t_visuals.GetField("backSpeed", flags);
                f_locomotionRawSpeed = t_visuals.GetField("locomotionRawSpeed", flags);
                f_locomotionVelocity = t_visuals.GetField("locomotionVelocity", flags);
                f_locomotionYawRate = t_visuals.GetField("locomotionYawRate", flags);
                f_isMoving = t_visuals.GetField("isMoving", flags);
                f_moveStartTimer = t_visuals.GetField("moveStartTimer", flags);
                f_brakingTimer = t_visuals.GetField("brakingTimer", flags);
                f_stopSpeedLowTimer = t_visuals.GetField("stopSpeedLowTimer", flags);
                m_cancelStopTransition = t_visuals.GetMethod("CancelStopTransition", flags);
            }

            EnemySnatcher es = f_enemySnatcher?.GetValue(__instance) as EnemySnatcher;
            if (es == null) return;
            // Visuals belonging to any other snatcher keep their measured values.
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != es.gameObject) return;

            Vector3 move = SnatcherController.PossessedMoveInput;
            // A squared magnitude of 0.01 means input shorter than 0.1. Below that the measured
            // values stand, which lets the normal stop logic take over once input is released.
            if (move.sqrMagnitude <= 0.01f) return;

            // Clearing the braking and low-speed timers and forcing the moving flag keeps the rig
            // in its moving state while input is held.
            f_brakingTimer?.SetValue(__instance, 0f);
            f_stopSpeedLowTimer?.SetValue(__instance, 0f);
            f_isMoving?.SetValue(__instance, true);
            f_moveStartTimer?.SetValue(__instance, 0f);

            // Exceptions from the invoked method are swallowed so a failing call cannot break the
            // tick.
            try { m_cancelStopTransition?.Invoke(__instance, null); } catch { }

            // For example, with sprint held the speed is 14.5. When crouching with lookUnderSpeed
            // at 1.2 the speed is 1.8, because 1.8 is the floor. With neither held, WalkSpeed is
            // used.
            float targetSpeed;
            if (SnatcherController.PossessedIsSprinting)
                targetSpeed = 14.5f;
            else if (SnatcherController.PossessedIsCrouching)
                targetSpeed = Mathf.Max(1.8f, es.lookUnderSpeed);
            else
                targetSpeed = SnatcherController.WalkSpeed;

            // The heading comes from the body's facing, not from the input vector. Input only
            // decides whether and how fast to move.
            Vector3 dir = es.transform.forward;
            dir.y = 0f;
            // If the flattened forward is almost vertical (length under about 0.03), the raw input
            // vector is used instead and is not normalized.
            if (dir.sqrMagnitude < 0.001f) dir = move;
            else dir.Normalize();

            // For example, a forward of (0.6, 0, 0.8) at speed 14.5 gives a velocity of (8.7, 0,
            // 11.6).
            Vector3 vel = dir * targetSpeed;

            f_locomotionRawSpeed?.SetValue(__instance, targetSpeed);
            f_locomotionVelocity?.SetValue(__instance, vel);
            // The yaw rate is zeroed so the rig sees straight motion.
            f_locomotionYawRate?.SetValue(__instance, 0f);
            // Front, back and current speed all get the same target, and the smoothing velocity is
            // zeroed so no smoothing pulls them back toward the measured value.
            f_frontSpeed?.SetValue(__instance, targetSpeed);
            f_backSpeed?.SetValue(__instance, targetSpeed);
            f_currentSpeed?.SetValue(__instance, targetSpeed);
            f_currentSpeedVelocity?.SetValue(__instance, 0f);

            // The gait legs are read as a non-generic IList, so the element type does not need to
            // be known at compile time.
            var legs = f_gaitLegs?.GetValue(__instance) as System.Collections.IList;
            if (legs != null)
            {
                foreach (var leg in legs)
                {
                    if (leg == null) continue;
                    if (f_legVel == null)
                    {
                        var legType = leg.GetType();
                        f_legVel = legType.GetField("locomotionVelocity", flags);
                        f_legSpeed = legType.GetField("speed", flags);
                        f_legDirSmoothed = legType.GetField("directionSmoothed", flags);
                    }
                    // Every leg gets the same velocity, speed and direction, so the legs move in
                    // step with the body values set above.
                    f_legVel?.SetValue(leg, vel);
                    f_legSpeed?.SetValue(leg, targetSpeed);
                    f_legDirSmoothed?.SetValue(leg, dir);
                }
            }
        }
    }

    /// <summary>
    /// Patches the visuals' side-step blend tick for the possessed snatcher while move input is
    /// held. It uses the same type lookup, caching and guards as the speed patch.
    /// </summary>
    [HarmonyPatch]
    public class EnemySnatcherVisualsSideStepBlendPatch
    {
        private static System.Type t_visuals;
        private static System.Reflection.FieldInfo f_enemySnatcher;
        private static System.Reflection.FieldInfo f_sideStepBlend, f_sideStepBlendVelocity;

        static MethodBase TargetMethod()
        {
            t_visuals = typeof(EnemySnatcher).Assembly.GetType("EnemySnatcherVisuals");
            return t_visuals?.GetMethod("SideStepBlendTick",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
        }

        private static void Postfix(object __instance)
        {
            if (__instance == null) return;
            if (!OmniPossessionManager.HasEffectiveControl) return;

            // As in the speed patch, a null enemySnatcher handle triggers the lookup of all three
            // handles together.
            if (f_enemySnatcher == null)
            {
                var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
                f_enemySnatcher = t_visuals.GetField("enemySnatcher", flags);
                f_sideStepBlend = t_visuals.GetField("sideStepBlend", flags);
                f_sideStepBlendVelocity = t_visuals.GetField("sideStepBlendVelocity", flags);
            }

            EnemySnatcher es = f_enemySnatcher?.GetValue(__instance) as EnemySnatcher;
            if (es == null) return;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != es.gameObject) return;
            // Without input, the blend keeps whatever the original tick produced.
            if (SnatcherController.PossessedMoveInput.sqrMagnitude <= 0.01f) return;

            // Straight forward run should not oscillate through the sideStep rig.
            f_sideStepBlend?.SetValue(__instance, 0f);
            f_sideStepBlendVelocity?.SetValue(__instance, 0f);
        }
    }

    /// <summary>
    /// Targets the FrustratedActive property getter by its compiled accessor name.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "get_FrustratedActive")]
    public class EnemySnatcherFrustratedActivePatch
    {
        /// <summary>
        /// Only turns the result to true, when sprint is held and input is longer than 0.1. In
        /// every other case the getter's own answer is returned unchanged.
        /// </summary>
        static void Postfix(EnemySnatcher __instance, ref bool __result)
        {
            if (__instance == null) return;
            if (!OmniPossessionManager.HasEffectiveControl) return;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return;

            if (!SnatcherController.PossessedIsSprinting) return;
            if (SnatcherController.PossessedMoveInput.sqrMagnitude <= 0.01f) return;

            __result = true;
        }
    }

    /// <summary>
    /// Forces the fling-ready check for the possessed snatcher whenever it has a player target.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "TonguePlayerFlingReady")]
    public class EnemySnatcherTonguePlayerFlingReadyPatch
    {
        private static System.Reflection.FieldInfo f_playerTarget;

        /// <summary>
        /// When playerTarget is null the original runs and decides. Otherwise the original is
        /// skipped and true is returned.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance, ref bool __result)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            if (f_playerTarget == null)
                f_playerTarget = typeof(EnemySnatcher).GetField("playerTarget",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            PlayerAvatar target = f_playerTarget?.GetValue(__instance) as PlayerAvatar;

            // A possessed hold on a player is always releasable.
            if (target != null)
            {
                __result = true;
                return false;
            }
            return true;
        }
    }

    /// <summary>
    /// Widens the hold-active check for the possessed snatcher so that a held physics object can
    /// also count as active.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "TonguePhysObjectHoldActive")]
    public class EnemySnatcherTonguePhysObjectHoldActivePatch
    {
        private static System.Reflection.FieldInfo f_tonguePhysObjectTarget;

        /// <summary>
        /// Only turns false into true, never the reverse. It needs a tongue target with a rigidbody
        /// that is not kinematic.
        /// </summary>
        static void Postfix(EnemySnatcher __instance, ref bool __result)
        {
            if (__instance == null) return;
            if (!OmniPossessionManager.HasEffectiveControl) return;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return;
            if (__result) return;

            if (f_tonguePhysObjectTarget == null)
                f_tonguePhysObjectTarget = typeof(EnemySnatcher).GetField("tonguePhysObjectTarget",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            PhysGrabObject obj = f_tonguePhysObjectTarget?.GetValue(__instance) as PhysGrabObject;
            if (obj != null && obj.rb != null && !obj.rb.isKinematic)
            {
                __result = true;
            }
        }
    }

    // ===========================================================
    //  CheckRescued — estää pelaajan pelastamisen possessoidulta snatcherilta
    // ===========================================================
    [HarmonyPatch(typeof(EnemySnatcher), "CheckRescued")]
    public class EnemySnatcherCheckRescuedPatch
    {
        /// <summary>
        /// Skipping the original means none of its own checks run for the possessed snatcher.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance, ref bool __result)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            // Possessoidussa snatcherissa ei koskaan palauta true
            __result = false;
            return false;
        }
    }

    // ===========================================================
    //  PlayerReleaseImpulsePrepare — heittosuunta kamerasta
    //
    //  Lasketaan heiton impulssi ja vääntösuunta uudelleen
    //  pelaajan kameran suunnasta.
    // ===========================================================
    [HarmonyPatch(typeof(EnemySnatcher), "PlayerReleaseImpulsePrepare")]
    public class EnemySnatcherPlayerReleaseImpulsePreparePatch
    {
        private static System.Reflection.FieldInfo f_playerReleaseImpulse;
        private static System.Reflection.FieldInfo f_playerReleaseTorqueDirection;

        /// <summary>
        /// Runs after the game prepares the release values and overwrites both of them, so the
        /// throw follows where the camera looks and not the snatcher's own calculation.
        /// </summary>
        static void Postfix(EnemySnatcher __instance)
        {
            if (__instance == null) return;
            if (!OmniPossessionManager.HasEffectiveControl) return;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return;
            // With no main camera the values the game prepared are kept.
            if (OmniPossessionManager.MainCamera == null) return;

            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // Each handle is looked up on its own, so a missing field leaves only that write
            // undone.
            if (f_playerReleaseImpulse == null)
                f_playerReleaseImpulse = typeof(EnemySnatcher).GetField("playerReleaseImpulse", flags);
            if (f_playerReleaseTorqueDirection == null)
                f_playerReleaseTorqueDirection = typeof(EnemySnatcher).GetField("playerReleaseTorqueDirection", flags);

            Vector3 camFwd = OmniPossessionManager.MainCamera.transform.forward;
            // For example, a camera forward of (0, 0, 1) with tonguePhysObjectThrowUp 0.5 gives
            // (0, 0.5, 1), which normalizes to about (0, 0.447, 0.894).
            Vector3 impulse = (camFwd + Vector3.up * __instance.tonguePhysObjectThrowUp).normalized;
            // The torque axis is horizontal and at right angles to the throw. For the example
            // above, Cross(up, impulse) gives (0.894, 0, 0), which normalizes to (1, 0, 0). A
            // throw that points straight up gives a zero cross product, so the axis comes out as
            // the zero vector.
            Vector3 torqueDir = Vector3.Cross(Vector3.up, impulse).normalized;
            // The force is never below 25. With playerReleaseFlingForce at 20, the example impulse
            // becomes about (0, 11.18, 22.36).
            f_playerReleaseImpulse?.SetValue(__instance, impulse * Mathf.Max(25f, __instance.playerReleaseFlingForce));
            f_playerReleaseTorqueDirection?.SetValue(__instance, torqueDir);
        }
    }

    // ===========================================================
    //  JumpStart — PREFIX, estää AI-hypyn possessoidussa tilassa,
    //  ellei SnatcherController salli hyppyä.
    // ===========================================================
    [HarmonyPatch(typeof(EnemySnatcher), "JumpStart")]
    public class EnemySnatcherJumpStartPatch
    {
        /// <summary>
        /// Returning false skips the original, so the AI never starts a jump for the possessed
        /// snatcher unless AllowJump is set.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;
            if (SnatcherController.AllowJump) return true;

            return false;
        }
    }

    // ===========================================================
    //  RotationTrackPlayer — SKIP possessed-tilassa
    //  PREFIX return false, niin ettei AI käännä snatcheria.
    // ===========================================================
    [HarmonyPatch(typeof(EnemySnatcher), "RotationTrackPlayer")]
    public class EnemySnatcherRotationTrackPlayerPatch
    {
        /// <summary>
        /// The original never runs for the possessed snatcher, so its facing is left to whatever
        /// else moves its transform.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            // AI yrittää kääntää kohti pelaajaa — estä
            return false;
        }
    }

    /// <summary>
    /// Same rule as player tracking: object tracking is skipped entirely for the possessed
    /// snatcher.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "RotationTrackPhysObject")]
    public class EnemySnatcherRotationTrackPhysObjectPatch
    {
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            return false;
        }
    }

    /// <summary>
    /// Velocity-based turning is also skipped for the possessed snatcher, so none of the three
    /// tracking methods can rotate it.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "RotationTrackVelocity")]
    public class EnemySnatcherRotationTrackVelocityPatch
    {
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            return false;
        }
    }

    // ===========================================================
    //  CeilingDrop — PREFIX: estä katosta pudottautuminen,
    //  ellei SnatcherController salli sitä.
    // ===========================================================
    [HarmonyPatch(typeof(EnemySnatcher), "CeilingDrop")]
    public class EnemySnatcherCeilingDropPatch
    {
        /// <summary>
        /// The drop runs only while AllowCeilingDrop is set; otherwise the original is skipped.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;
            if (SnatcherController.AllowCeilingDrop) return true;

            return false;
        }
    }

    // ===========================================================
    //  CeilingSupport — POSTFIX: jos AI ei löytänyt kattopistettä,
    //  etsitään puhdas kattopiste itse.
    // ===========================================================
    [HarmonyPatch(typeof(EnemySnatcher), "CeilingSupport")]
    public class EnemySnatcherCeilingSupportPatch
    {
        /// <summary>
        /// Acts only when the original returned false. A ceiling point the game found is never
        /// replaced.
        /// </summary>
        static void Postfix(EnemySnatcher __instance, Vector3 _position, ref Vector3 _point, ref bool __result)
        {
            if (__instance == null) return;
            if (!OmniPossessionManager.HasEffectiveControl) return;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return;
            if (__result) return;

            // AI ei löytänyt; etsi oma kattopiste
            Transform unitRoot = SnatcherController.GetSnatcherUnitRoot(__instance);
            // Searches from the same position the game used, up to the snatcher's own
            // ceilingMaximumHeight, and passes the root from GetSnatcherUnitRoot. If the search
            // fails, the false result and the original point stay.
            if (SnatcherController.TryFindCleanCeilingPoint(_position, unitRoot, __instance.ceilingMaximumHeight,
                out Vector3 clean))
            {
                _point = clean;
                __result = true;
            }
        }
    }

    /// <summary>
    /// Redirects the position the snatcher reads for a player during a possessed tongue attack
    /// toward the player's aim.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "PlayerPosition")]
    public class EnemySnatcherPlayerPositionPatch
    {
        /// <summary>
        /// All three conditions must hold: a dummy tongue target in use, the TongueAttack state,
        /// and a null player or the local player. Any other player still gets the original
        /// position.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance, PlayerAvatar _player, ref Vector3 __result)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            if (SnatcherController.IsUsingDummyTongueTarget
                && __instance.currentState == EnemySnatcher.State.TongueAttack
                && (_player == null || _player == PlayerAvatar.instance))
            {
                __result = SnatcherController.PossessedTongueAimPoint;
                return false;
            }
            return true;
        }
    }
    /// <summary>
    /// Makes the tumble-ready check succeed for the possessed snatcher whenever its target player
    /// has a tumble object.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "PlayerTumbleReady")]
    public class EnemySnatcherPlayerTumbleReadyPatch
    {
        private static System.Reflection.FieldInfo f_playerTarget;
        private static System.Reflection.FieldInfo f_tumble, f_isTumbling, f_tumbleRb;
        private static System.Reflection.MethodInfo m_tumbleSet;

        /// <summary>
        /// With no target, or a target without a tumble object, the original runs. Otherwise true
        /// is returned and the original is skipped.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance, ref bool __result)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            // While possessed, the target player's tumble is forced on so the
            // slam target exists.
            var flags = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance;
            // The three tumble handles are cached from the first tumble object's runtime type and
            // reused for later targets.
            if (f_playerTarget == null) f_playerTarget = typeof(EnemySnatcher).GetField("playerTarget", flags);
            PlayerAvatar targetPlayer = f_playerTarget?.GetValue(__instance) as PlayerAvatar;
            if (targetPlayer != null)
            {
                if (f_tumble == null) f_tumble = typeof(PlayerAvatar).GetField("tumble", flags);
                object tumble = f_tumble?.GetValue(targetPlayer);
                if (tumble != null)
                {
                    var tt = tumble.GetType();
                    if (f_tumbleRb == null) f_tumbleRb = tt.GetField("rb", flags);
                    if (f_isTumbling == null) f_isTumbling = tt.GetField("isTumbling", flags);
                    if (m_tumbleSet == null) m_tumbleSet = tt.GetMethod("TumbleSet", flags);

                    // Wake the body explicitly so the possessed slam stays physical.
                    var rb = f_tumbleRb?.GetValue(tumble) as Rigidbody;
                    if (rb != null && rb.isKinematic) rb.isKinematic = false;
                    // A missing isTumbling field counts as not tumbling, so TumbleSet is
                    // attempted.
                    bool active = f_isTumbling != null && (bool)f_isTumbling.GetValue(tumble);
                    if (!active && m_tumbleSet != null)
                    {
                        // Tumble is started only when it is not already active, and any exception
                        // from the call is swallowed. True is returned either way.
                        try { m_tumbleSet.Invoke(tumble, new object[] { true, false }); }
                        catch { }
                    }
                    __result = true;
                    return false;
                }
            }
            return true;
        }
    }

    /// <summary>
    /// Keeps the possessed snatcher from reporting its player target as lost.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "PlayerTargetLost")]
    public class EnemySnatcherPlayerTargetLostPatch
    {
        private static System.Reflection.FieldInfo f_playerTarget;

        static bool Prefix(EnemySnatcher __instance, ref bool __result)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            // During a front punch or while a dummy tongue target is used, the answer is false
            // even with no player target at all.
            if (SnatcherController.IsPossessedFrontPunching
                || SnatcherController.IsUsingDummyTongueTarget)
            {
                __result = false;
                return false;
            }

            if (f_playerTarget == null)
                f_playerTarget = typeof(EnemySnatcher).GetField("playerTarget",
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);

            PlayerAvatar target = f_playerTarget?.GetValue(__instance) as PlayerAvatar;
            if (target != null)
            {
                // Possessed air grab maintains player target lifetime; do not drop to Confused
                __result = false;
                return false;
            }
            // With no target and neither mode active, the original check decides.
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemySnatcher), "TongueAttackTellTargetLost")]
    public class EnemySnatcherTongueTellLostPatch
    {
        /// <summary>
        /// The original never runs for the possessed snatcher, so any side effects it has are
        /// skipped too.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance, ref bool __result)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            // The tell target is never lost while possessed
            __result = false;
            return false;
        }
    }

    [HarmonyPatch(typeof(EnemySnatcher), "TonguePointValid")]
    public class EnemySnatcherTonguePointValidPatch
    {
        /// <summary>
        /// Applies to every call on the possessed snatcher, whatever point is being tested.
        /// </summary>
        static bool Prefix(EnemySnatcher __instance, ref bool __result)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;

            // Accept any tongue point while possessed, skipping the vanilla check.
            __result = true;
            return false;
        }
    }

    /// <summary>
    /// Patches the recovery-jump path check so the possessed snatcher can still jump when the path
    /// is blocked.
    /// </summary>
    [HarmonyPatch]
    public class EnemySnatcherJumpPathClearPatch
    {
        static MethodBase TargetMethod()
        {
            // The overload is picked by its exact parameter list. The last parameter is passed by
            // reference, so MakeByRefType is needed for the match.
            return typeof(EnemySnatcher).GetMethod("RecoveryJumpPathClear",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance,
                null,
                new System.Type[] { typeof(Vector3), typeof(float), typeof(float), typeof(Vector3).MakeByRefType() },
                null);
        }

        /// <summary>
        /// Harmony binds _up, _side and _force to the original's parameters by name, so those names
        /// must match the original method.
        /// </summary>
        static void Postfix(EnemySnatcher __instance, float _up, float _side, ref Vector3 _force, ref bool __result)
        {
            if (__instance == null) return;
            if (!OmniPossessionManager.HasEffectiveControl) return;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return;

            // A blocked path still allows the jump, with a reduced sideways push along the aim
            if (__result) return;

            Vector3 aim = SnatcherController.PossessedAimDirection;
            // Aim shorter than 0.1 falls back to the snatcher's forward. Aim is not flattened, so
            // any vertical part of it adds to the upward force.
            if (aim.sqrMagnitude < 0.01f) aim = __instance.transform.forward;
            aim.Normalize();
            // For example, an aim of (1, 0, 0) with _side 10 and _up 6 gives a force of (5.5, 6,
            // 0): 55% of the side push plus the full upward push.
            _force = (aim * (_side * 0.55f)) + (Vector3.up * _up);
            __result = true;
        }
    }

    /// <summary>
    /// The vision handler does not run for the possessed snatcher. Other snatchers react as normal.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "OnVision")]
    public class EnemySnatcherOnVisionPatch
    {
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;
            return false;
        }
    }

    /// <summary>
    /// Grab reactions are skipped for the possessed snatcher only.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "OnGrabbed")]
    public class EnemySnatcherOnGrabbedPatch
    {
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;
            return false;
        }
    }

    /// <summary>
    /// Touching a player does not trigger the possessed snatcher's own handler.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "OnTouchPlayer")]
    public class EnemySnatcherOnTouchPlayerPatch
    {
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;
            return false;
        }
    }

    /// <summary>
    /// Investigate events are ignored by the possessed snatcher.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "OnInvestigate")]
    public class EnemySnatcherOnInvestigatePatch
    {
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;
            return false;
        }
    }

    /// <summary>
    /// The snatcher's own hurt handler is skipped while it is possessed. Other instances still run
    /// it.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "OnHurt")]
    public class EnemySnatcherOnHurtPatch
    {
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;
            if (!OmniPossessionManager.HasEffectiveControl) return true;
            if (OmniPossessionManager.CurrentEnemyObject == null
                || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;
            return false;
        }
    }
}
