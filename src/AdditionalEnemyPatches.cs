using HarmonyLib;
using UnityEngine;

namespace RepoOmniPossession
{
    /// <summary>
    /// Blocks EnemyBombThrower.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBombThrower), "UpdateStateRPC")]
    public class EnemyBombThrowerRPCBlockPatch
    {
        /// <summary>
        /// Harmony prefix: returning false skips the original UpdateStateRPC and returning true
        /// runs it. Every RPC-block patch here follows this same rule.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance)
        {
            // Unity's overloaded == treats a destroyed component as null. In that case the
            // original runs untouched rather than being judged against possession.
            if (__instance == null) return true;

            // The match is by GameObject identity, so only a component on the possessed object
            // itself is affected. Components on child objects of the enemy never match this test.
            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                // The mod's own state RPCs get through only while IsModSendingRPC is true. The
                // flag must be raised around those calls, or they are dropped along with the
                // native ones.
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks native EnemyBang.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBang), "Update")]
    public class EnemyBangUpdatePatch
    {
        /// <summary>
        /// Returning false skips the whole native Update for this frame. Nothing runs in its place,
        /// so the creature acts only through what the mod drives.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyBang.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBang), "UpdateStateRPC")]
    public class EnemyBangRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyBeamer.Update when possessed, still running its vertical aim and laser logic.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBeamer), "Update")]
    public class EnemyBeamerUpdatePatch
    {
        /// <summary>
        /// Declared as MonoBehaviour because only gameObject and SendMessage are used here.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                // SendMessage calls the named method on every MonoBehaviour on this GameObject,
                // private ones included. DontRequireReceiver means a renamed method silently stops
                // running instead of logging an error.
                __instance.SendMessage("VerticalAimLogic", SendMessageOptions.DontRequireReceiver);
                __instance.SendMessage("LaserLogic", SendMessageOptions.DontRequireReceiver);
                // Both aim and laser calls must come before returning false, since skipping Update
                // would otherwise stop them as well.
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyBeamer.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBeamer), "UpdateStateRPC")]
    public class EnemyBeamerRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks native EnemyFloater.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyFloater), "Update")]
    public class EnemyFloaterUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyFloater.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyFloater), "UpdateStateRPC")]
    public class EnemyFloaterRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemyBowtie.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBowtie), "Update")]
    public class EnemyBowtieUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyBowtie.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBowtie), "UpdateStateRPC")]
    public class EnemyBowtieRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemyBirthdayBoy.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBirthdayBoy), "Update")]
    public class EnemyBirthdayBoyUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyBirthdayBoy.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyBirthdayBoy), "UpdateStateRPC")]
    public class EnemyBirthdayBoyRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemyAnimal.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAnimal), "Update")]
    public class EnemyAnimalUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyAnimal.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyAnimal), "UpdateStateRPC")]
    public class EnemyAnimalRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks EnemyHeadController.Update when the possessed enemy is the root of its hierarchy.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHeadController), "Update")]
    public class EnemyHeadControllerUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject != null)
            {
                // EnemyHeadController sits on a child, so compare against the root object.
                if (OmniPossessionManager.CurrentEnemyObject ==
                    __instance.transform.root.gameObject)
                {
                    // This matches only when the possessed object is itself the root of the
                    // hierarchy. If it sits under another parent, transform.root is that parent
                    // and this never blocks.
                    return false;
                }
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemyGnome.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyGnome), "Update")]
    public class EnemyGnomeUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyGnome.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyGnome), "UpdateStateRPC")]
    public class EnemyGnomeRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemyHeadGrabber.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHeadGrabber), "Update")]
    public class EnemyHeadGrabberUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyHeadGrabber.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHeadGrabber), "UpdateStateRPC")]
    public class EnemyHeadGrabberRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks EnemyHeartHugger.StateSetRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHeartHugger), "StateSetRPC")]
    public class EnemyHeartHuggerRPCBlockPatch
    {
        /// <summary>
        /// EnemyHeartHugger's state RPC is named StateSetRPC, not UpdateStateRPC. The string must
        /// match the method name exactly for Harmony to find it.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemyHidden.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHidden), "Update")]
    public class EnemyHiddenUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyHidden.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyHidden), "UpdateStateRPC")]
    public class EnemyHiddenRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemyRobe.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyRobe), "Update")]
    public class EnemyRobeUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyRobe.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyRobe), "UpdateStateRPC")]
    public class EnemyRobeRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemyRunner.Update when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyRunner), "Update")]
    public class EnemyRunnerUpdatePatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyRunner.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyRunner), "UpdateStateRPC")]
    public class EnemyRunnerRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks EnemyShadow.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyShadow), "UpdateStateRPC")]
    public class EnemyShadowRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemySpinny.Update when possessed.
    /// During the roulette or the cinematic state the native Update keeps running.
    /// </summary>
    [HarmonyPatch(typeof(EnemySpinny), "Update")]
    public class EnemySpinnyUpdatePatch
    {
        /// <summary>
        /// Typed as EnemySpinny, not MonoBehaviour, because currentState and RouletteGoingOn are
        /// read directly.
        /// </summary>
        static bool Prefix(EnemySpinny __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                // While the roulette runs or the state is Cinematic, the native Update keeps going
                // so those sequences play out. Manual control resumes on the first frame both are
                // false.
                bool followingCinematic = __instance.RouletteGoingOn() ||
                                          __instance.currentState == EnemySpinny.State.Cinematic;
                if (!followingCinematic)
                    return false; // block native Update only during manual control
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemySlowMouth.Update when possessed.
    /// SlowMouthController.ManagedUpdate runs in its place.
    /// </summary>
    [HarmonyPatch(typeof(EnemySlowMouth), "Update")]
    public class EnemySlowMouthUpdatePatch
    {
        static bool Prefix(EnemySlowMouth __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                // ManagedUpdate is reached only when possession of this exact object is confirmed.
                // It replaces the native Update frame for frame, so it must cover everything the
                // creature still needs each frame.
                SlowMouthController.ManagedUpdate(__instance);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks native EnemySlowMouth.FixedUpdate when possessed.
    /// SlowMouthController.ManagedFixedUpdate runs in its place.
    /// </summary>
    [HarmonyPatch(typeof(EnemySlowMouth), "FixedUpdate")]
    public class EnemySlowMouthFixedUpdatePatch
    {
        static bool Prefix(EnemySlowMouth __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                // This is the physics-step counterpart, with the same rule: ManagedFixedUpdate is
                // the only FixedUpdate logic that runs while possessed.
                SlowMouthController.ManagedFixedUpdate(__instance);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemySlowMouth.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemySlowMouth), "UpdateStateRPC")]
    public class EnemySlowMouthRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks EnemyTick.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyTick), "UpdateStateRPC")]
    public class EnemyTickRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks EnemyTricycle.SetStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyTricycle), "SetStateRPC")]
    public class EnemyTricycleRPCBlockPatch
    {
        /// <summary>
        /// EnemyTricycle's RPC is named SetStateRPC, a different name from the other enemies' state
        /// RPCs.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks EnemyTumbler.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyTumbler), "UpdateStateRPC")]
    public class EnemyTumblerRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemyUpscream.Update when possessed, still running its head and eye logic.
    /// </summary>
    [HarmonyPatch(typeof(EnemyUpscream), "Update")]
    public class EnemyUpscreamUpdatePatch
    {
        static bool Prefix(EnemyUpscream __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                // Head and eye logic are called before skipping, so the head and eyes keep
                // updating while the rest of the native Update is suppressed.
                __instance.HeadLogic();
                __instance.EyeLogic();
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyUpscream.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyUpscream), "UpdateStateRPC")]
    public class EnemyUpscreamRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyUpscream.OnVision() when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyUpscream), "OnVision")]
    public class EnemyUpscreamOnVisionPatch
    {
        /// <summary>
        /// Here a null instance falls through the combined condition to the original, the same
        /// outcome as the early return used elsewhere.
        /// </summary>
        static bool Prefix(EnemyUpscream __instance)
        {
            if (__instance != null &&
                OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyUpscream.OnInvestigate() when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyUpscream), "OnInvestigate")]
    public class EnemyUpscreamOnInvestigatePatch
    {
        /// <summary>
        /// Blocking this keeps the native investigate reaction from overriding player control.
        /// </summary>
        static bool Prefix(EnemyUpscream __instance)
        {
            if (__instance != null &&
                OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyUpscream.OnGrabbed() when possessed.
    /// </summary>
    [HarmonyPatch(typeof(EnemyUpscream), "OnGrabbed")]
    public class EnemyUpscreamOnGrabbedPatch
    {
        /// <summary>
        /// Blocking this keeps a grab from triggering the native reaction while possessed.
        /// </summary>
        static bool Prefix(EnemyUpscream __instance)
        {
            if (__instance != null &&
                OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
                return false;

            return true;
        }
    }
    /// <summary>
    /// Blocks EnemyValuableThrower.UpdateStateRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyValuableThrower), "UpdateStateRPC")]
    public class EnemyValuableThrowerRPCBlockPatch
    {
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks EnemyOogly.StateMachine() while the mod has control of the instance.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOogly), "StateMachine")]
    public class EnemyOoglyStateMachinePatch
    {
        /// <summary>
        /// StateMachine is blocked outright, with no IsModSendingRPC exception. Any state change
        /// the mod wants for EnemyOogly has to go through StateSet instead.
        /// </summary>
        static bool Prefix(EnemyOogly __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyOogly.StateSet() calls not made by the mod while it has control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOogly), "StateSet")]
    public class EnemyOoglyStateSetPatch
    {
        static bool Prefix(EnemyOogly __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                // StateSet is gated by the same IsModSendingRPC flag as the RPCs. The mod's own
                // StateSet calls are therefore dropped unless the flag is raised around them.
                if (!OmniPossessionManager.IsModSendingRPC)
                    return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Blocks EnemyOogly.StateSetRPC calls not sent by the mod while it has effective control.
    /// </summary>
    [HarmonyPatch(typeof(EnemyOogly), "StateSetRPC")]
    public class EnemyOoglyStateSetRPCPatch
    {
        static bool Prefix(EnemyOogly __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                if (!OmniPossessionManager.IsModSendingRPC) return false;
            }

            return true;
        }
    }
    /// <summary>
    /// Blocks native EnemySnatcher.Update when possessed.
    /// SnatcherController.ManagedUpdate runs in its place.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "Update")]
    public class EnemySnatcherUpdatePatch
    {
        static bool Prefix(EnemySnatcher __instance)
        {
            if (__instance == null) return true;

            if (OmniPossessionManager.HasEffectiveControl &&
                OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                // ManagedUpdate runs only for the possessed instance and stands in for the whole
                // native Update.
                SnatcherController.ManagedUpdate(__instance);
                return false;
            }

            return true;
        }
    }

    /// <summary>
    /// Clamps state changes from native EnemySnatcher logic while possessed.
    ///
    /// When AllowMovementStateChange is false, movement-related states are remapped
    /// to Idle, except Chase.
    ///
    /// SteeringWheel and Stunned are not remapped, so those flows keep working.
    /// </summary>
    [HarmonyPatch(typeof(EnemySnatcher), "UpdateState")]
    public class EnemySnatcherUpdateStatePatch
    {
        /// <summary>
        /// A void prefix never skips UpdateState; it only rewrites the requested state. The
        /// parameter name _state must match the original's parameter for Harmony to bind it by ref.
        /// </summary>
        static void Prefix(EnemySnatcher __instance, ref EnemySnatcher.State _state)
        {
            if (__instance == null) return;
            // Without effective control, every state request passes through unchanged.
            if (!OmniPossessionManager.HasEffectiveControl) return;
            // Other Snatchers keep their native state changes; only the possessed one is clamped.
            if (OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return;

            // When AllowMovementStateChange is true, the switch is skipped and every state,
            // movement ones included, goes through as requested.
            if (!SnatcherController.AllowMovementStateChange)
            {
                // Movement-like states are remapped to Idle. SteeringWheel and Stunned
                // bypass the remap so driver/stun flows still work.
                switch (_state)
                {
                    // Only the listed states are remapped; for example, Roaming becomes Idle while
                    // Chase stays Chase. Any state not listed, including one added to the enum
                    // later, passes through unchanged.
                    case EnemySnatcher.State.Roaming:
                    case EnemySnatcher.State.Attack:
                    case EnemySnatcher.State.ChaseStop:
                    case EnemySnatcher.State.ChaseLoseTrack:
                    case EnemySnatcher.State.Cutscene:
                    case EnemySnatcher.State.AttackPlayer:
                    case EnemySnatcher.State.OpenCryoPod:
                    case EnemySnatcher.State.Possessed:
                    case EnemySnatcher.State.ChaseItem:
                    case EnemySnatcher.State.ChaseItemStop:
                    case EnemySnatcher.State.ThrowItem:
                    case EnemySnatcher.State.FallenLostTrack:
                    case EnemySnatcher.State.IgnoredLostTrack:
                    case EnemySnatcher.State.TraverseThrow:
                    case EnemySnatcher.State.AttackPlayerMissed:
                        _state = EnemySnatcher.State.Idle;
                        break;
                }
            }
        }
    }
}
