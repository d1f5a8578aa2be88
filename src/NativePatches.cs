/*
 * Harmony prefix patches that keep the game's enemy logic from running on the object the mod
 * controls. Each prefix lets the original run unless OmniPossessionManager.HasEffectiveControl is
 * set and the instance sits on CurrentEnemyObject. For that object, Update patches skip the
 * original outright. UpdateState and UpdateStateRPC patches skip it only while IsModSendingRPC is
 * false, so calls made while the controllers raise that flag still reach game code. Elsa's Update
 * patch also finishes her transform states itself.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using Photon.Pun;

namespace RepoOmniPossession
{
    /// <summary>
    /// One patch class applied to the UpdateState method of every listed enemy type.
    /// </summary>
    [HarmonyPatch]
    public class UniversalUpdateStatePatch
    {
        private static IEnumerable<System.Reflection.MethodBase> TargetMethods()
        {
            System.Type[] enemyTypes = new System.Type[] {
                typeof(EnemyDuck),
                typeof(EnemyElsa),
                typeof(EnemySlowWalker),
                typeof(EnemyHunter),
                typeof(EnemyBombThrower),
                typeof(EnemyBang),
                typeof(EnemyBeamer),
                typeof(EnemyFloater),
                typeof(EnemyBowtie),
                typeof(EnemyBirthdayBoy),
                typeof(EnemyAnimal),
                typeof(EnemyHeadController),
                typeof(EnemyGnome),
                typeof(EnemyHeadGrabber),
                typeof(EnemyUpscream)
            };

            foreach (var t in enemyTypes)
            {
                // Looks up instance methods of any visibility. A type without UpdateState is left
                // out instead of failing the patch.
                MethodInfo m = t.GetMethod("UpdateState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                if (m != null)
                {
                    yield return m;
                }
            }
        }

        /// <summary>
        /// Taking MonoBehaviour lets one prefix serve all the listed enemy types.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;
            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                 if (!OmniPossessionManager.IsModSendingRPC)
                 {
                     return false;
                 }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyDuck), "Update")]
    public class EnemyDuckUpdatePatch
    {
        /// <summary>
        /// Returning false skips the duck's Update entirely while it is possessed.
        /// </summary>
        static bool Prefix(EnemyDuck __instance)
        {
            if (__instance == null) return true;
            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                return false; // Skip original Update
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyDuck), "UpdateStateRPC")]
    public class EnemyDuckRPCBlockPatch
    {
        /// <summary>
        /// Blocks the possessed duck's incoming state updates unless the mod raised IsModSendingRPC
        /// around the call.
        /// </summary>
        static bool Prefix(EnemyDuck __instance)
        {
            if (__instance == null) return true;
            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                 if (!OmniPossessionManager.IsModSendingRPC)
                 {
                     return false;
                 }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyElsa), "Update")]
    public class EnemyElsaUpdatePatch
    {
         static bool Prefix(EnemyElsa __instance)
         {
             if (__instance == null) return true;
             // Elsa's Update is always skipped while possessed. The two transform states are timed
             // here, by counting stateTimer down. At zero, the state is forced to IdleSmall (shrink)
             // or LookUnderBig (grow) with an impulse and sent to other clients.
             if (!OmniPossessionManager.HasEffectiveControl || OmniPossessionManager.CurrentEnemyObject != __instance.gameObject) return true;
             
             // Protect Transformation States!
             Type t = typeof(EnemyElsa);
             // Looked up on every call, not cached.
             FieldInfo? stateField = t.GetField("currentState", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
             FieldInfo? timerField = t.GetField("stateTimer", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
             
             if (stateField != null && timerField != null)
             {
                 object state = stateField.GetValue(__instance);
                 // Only the two transform states are timed. Any other state stays as it is, and
                 // native logic is still skipped.
                 if (state != null && (state.ToString() == "TransformBigToSmall" || state.ToString() == "TransformSmallToBig"))
                 {
                     // A timer already at 0 drops below zero here, so the transform finishes on
                     // this same call.
                     float timer = (float)timerField.GetValue(__instance);
                     timer -= Time.deltaTime;
                     timerField.SetValue(__instance, timer);
                     
                     if (timer <= 0f)
                     {
                         // Finish the transformation by forcing the idle state of the new size
                         try {
                             // Parse ignores case. If it throws, the empty catch leaves the state
                             // unchanged. Because the timer is already below zero, the attempt
                             // repeats on the next frame.
                             object finalState = Enum.Parse(stateField.FieldType, state.ToString() == "TransformBigToSmall" ? "IdleSmall" : "LookUnderBig", true);
                             stateField.SetValue(__instance, finalState);
                             
                             FieldInfo impField = t.GetField("stateImpulse", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                             impField?.SetValue(__instance, true);
                             
                             timerField.SetValue(__instance, 0f);
                             
                             PhotonView pView = __instance.GetComponent<PhotonView>();
                             if (pView != null && SemiFunc.IsMultiplayer())
                             {
                                 // The flag lets this broadcast through the UpdateStateRPC block
                                 // patch for Elsa.
                                 OmniPossessionManager.IsModSendingRPC = true;
                                 pView.RPC("UpdateStateRPC", RpcTarget.All, finalState);
                                 OmniPossessionManager.IsModSendingRPC = false;
                             }
                         } catch {}
                     }
                 }
             }
             
             // Reached on every possessed frame, so Elsa's native Update never runs while
             // controlled.
             return false; // Skip native logic
         }
    }

    [HarmonyPatch(typeof(EnemyElsa), "UpdateStateRPC")]
    public class EnemyElsaRPCBlockPatch
    {
        static bool Prefix(EnemyElsa __instance)
        {
            if (__instance == null) return true;
            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                 if (!OmniPossessionManager.IsModSendingRPC)
                 {
                     return false;
                 }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemySlowWalker), "Update")]
    public class EnemySlowWalkerUpdatePatch
    {
         static bool Prefix(EnemySlowWalker __instance)
         {
             if (__instance == null) return true;
             // Skips the slow walker's Update while it is possessed.
             if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
             {
                 return false; // Skip original Update
             }
             return true;
         }
    }

    [HarmonyPatch(typeof(EnemySlowWalker), "UpdateStateRPC")]
    public class EnemySlowWalkerRPCBlockPatch
    {
        /// <summary>
        /// Lets state updates reach the possessed slow walker only while IsModSendingRPC is set.
        /// </summary>
        static bool Prefix(EnemySlowWalker __instance)
        {
            if (__instance == null) return true;
            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                 if (!OmniPossessionManager.IsModSendingRPC)
                 {
                     return false;
                 }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyHunter), "Update")]
    public class EnemyHunterUpdatePatch
    {
        /// <summary>
        /// Typed as MonoBehaviour, with the same ownership check as the other Update patches.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;
            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                return false; // Skip original Update
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyHunter), "UpdateStateRPC")]
    public class EnemyHunterRPCBlockPatch
    {
        /// <summary>
        /// Lets state updates reach the possessed hunter only while IsModSendingRPC is set.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;
            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                 if (!OmniPossessionManager.IsModSendingRPC)
                 {
                     return false;
                 }
            }
            return true;
        }
    }

    [HarmonyPatch(typeof(EnemyBombThrower), "Update")]
    public class EnemyBombThrowerUpdatePatch
    {
        /// <summary>
        /// Skips the bomb thrower's Update while it is possessed.
        /// </summary>
        static bool Prefix(MonoBehaviour __instance)
        {
            if (__instance == null) return true;
            if (OmniPossessionManager.HasEffectiveControl && OmniPossessionManager.CurrentEnemyObject == __instance.gameObject)
            {
                return false; // Skip original Update
            }
            return true;
        }
    }
}
