// The plug-in's own wiring through the host: load and patches, the panel, the cheats, the camera, the voice.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ExitGames.Client.Photon;
using HarmonyLib;
using Host;
using Photon.Pun;
using UnityEngine;
using Xunit;

namespace RepoOmniPossession.Tests
{
    /// <summary>
    /// These tests check the plug-in's wiring rather than any one enemy. They cover its components,
    /// its Harmony patches, the panel's buttons, the cheats, the camera rig, the multiplayer
    /// voices, and which updates and RPCs a possession blocks.
    /// </summary>
    public class CoreTests : Driving
    {
        [Fact]
        public void PluginLoadsAndEveryPatchTargetIsPatched()
        {
            Open("Bang");
            // Both behaviours must be on the plug-in's object once the level is open.
            Assert.NotNull(level.PluginObject.GetComponent<PossessionUpdater>());
            Assert.NotNull(level.PluginObject.GetComponent<OmniUIManager>());
            var targets = new List<MethodBase>();
            // Every type with a HarmonyPatch attribute is resolved to the methods it patches. A
            // static TargetMethods gives many and a static TargetMethod gives one; otherwise the
            // attributes' declaring type, method name and argument types name it.
            foreach (Type t in typeof(Plugin).Assembly.GetTypes().Where(t => t.GetCustomAttributes<HarmonyPatch>().Any()))
            {
                var many = t.GetMethod("TargetMethods", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                var one = t.GetMethod("TargetMethod", BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
                if (many != null) targets.AddRange((IEnumerable<MethodBase>)many.Invoke(null, null));
                else if (one != null) targets.Add((MethodBase)one.Invoke(null, null));
                else
                {
                    // Merge folds the class's HarmonyPatch attributes into one set of values.
                    // DeclaredMethod finds only a method declared on that type and gives null
                    // otherwise, which the DoesNotContain check then catches.
                    var info = HarmonyMethod.Merge(t.GetCustomAttributes<HarmonyPatch>().Select(a => a.info).ToList());
                    targets.Add(AccessTools.DeclaredMethod(info.declaringType, info.methodName, info.argumentTypes));
                }
            }
            Assert.DoesNotContain(null, targets);
            // The lower bound fails the test if the scan finds almost nothing, which would
            // otherwise let the per-method loop pass with little to check.
            Assert.True(targets.Count > 60);
            foreach (var m in targets)
                Assert.True(Harmony.GetPatchInfo(m)?.Owners.Contains("com.modder.repo.omnipossession") == true, m.DeclaringType.Name + "." + m.Name);
        }

        [Fact]
        public void PanelPossessesAndExitRestores()
        {
            Open("Bang");
            // With only Bang opened, the panel offers Bang and no text on it names Gnome, Robe or
            // Runner.
            Assert.Contains("Possess Bang", EngineHost.GuiTexts);
            Assert.DoesNotContain(EngineHost.GuiTexts, t => t.Contains("Gnome") || t.Contains("Robe") || t.Contains("Runner"));
            var cam = level.Camera.transform;
            Vector3 camLocal = cam.localPosition;
            // This renderer under the player is off before possession. Possession hides every
            // player renderer, and after Exit this one alone must stay off, so Exit restores each
            // renderer's own earlier state instead of turning all of them on.
            var hidden = new GameObject("Hidden part");
            hidden.transform.SetParent(level.Player.transform, false);
            hidden.AddComponent<MeshRenderer>().enabled = false;
            GameObject bang = Possess("Bang");
            Assert.Same(level.Enemies["Bang"], bang);
            // While possessed, the camera is detached, sits 3 to 4 m from the enemy's centre and
            // faces it. The dot product exceeds 0.9 times the distance only when forward is within
            // about 26 degrees of the line to the centre, since arccos 0.9 is about 25.8.
            Assert.Null(cam.parent);
            Vector3 centre = bang.GetComponent<Enemy>().CenterTransform.position;
            Assert.InRange(Vector3.Distance(cam.position, centre), 3f, 4f);
            Assert.True(Vector3.Dot(cam.forward, centre - cam.position) > 0.9f * Vector3.Distance(cam.position, centre));
            // The player's body is hidden, its controller off, its rigidbody frozen and its health
            // in god mode for the whole possession.
            Assert.All(level.Player.GetComponentsInChildren<Renderer>(true), r => Assert.False(r.enabled));
            Assert.False(level.Player.GetComponent<PlayerController>().enabled);
            Assert.True(level.Player.GetComponent<Rigidbody>().isKinematic);
            Assert.True(level.Avatar.playerHealth.godMode);

            Exit();
            // Exit puts the camera back under the player at exactly its old local position, and
            // the only AudioListener found must be the camera's.
            Assert.Same(level.Player.transform, cam.parent);
            Assert.Equal(camLocal, cam.localPosition);
            Assert.Same(cam, UnityEngine.Object.FindObjectOfType<AudioListener>().transform);
            Assert.All(level.Player.GetComponentsInChildren<Renderer>(true), r => Assert.Equal(r.gameObject != hidden, r.enabled));
            Assert.True(level.Player.GetComponent<PlayerController>().enabled);
            Assert.False(level.Player.GetComponent<Rigidbody>().isKinematic);
            Assert.False(level.Avatar.playerHealth.godMode);
        }

        [Fact]
        public void PossessLastTakesTheSameEnemyWithAFreshController()
        {
            // The Tick is taken, released, then taken again with the panel's last-possessed
            // button. One frame after the click, the same object is possessed, but
            // CurrentController is a new TickController, not the first one.
            Open("Bang", "Tick");
            Possess("Tick");
            var first = OmniPossessionManager.CurrentController;
            Exit();
            Assert.Contains("Possess last: Tick", EngineHost.GuiTexts);
            level.Click("Possess last: Tick");
            level.Frames(1);
            Assert.True(OmniPossessionManager.IsPossessed);
            Assert.Same(level.Enemies["Tick"], OmniPossessionManager.CurrentEnemyObject);
            Assert.IsType<TickController>(OmniPossessionManager.CurrentController);
            Assert.NotSame(first, OmniPossessionManager.CurrentController);
        }

        [Fact]
        public void CheatTogglesReachThePlayerAndStayOn()
        {
            Open("Bang");
            // Each click is followed by a frame so that the toggle is applied.
            level.Click("Godmode");
            level.Frames(1);
            level.Click("No tumble");
            level.Frames(1);
            Assert.True(level.Avatar.playerHealth.godMode);
            Assert.True(PlayerController.instance.DebugNoTumble);
            // Both flags are cleared by hand, and one frame later they are on again, so the
            // toggles are reapplied every frame, not set once. Clicking No tumble again turns that
            // one off, and the Godmode label is still shown.
            level.Avatar.playerHealth.godMode = false;
            PlayerController.instance.DebugNoTumble = false;
            level.Frames(1);
            Assert.True(level.Avatar.playerHealth.godMode);
            Assert.True(PlayerController.instance.DebugNoTumble);
            level.Click("No tumble");
            level.Frames(1);
            Assert.False(PlayerController.instance.DebugNoTumble);
            Assert.Contains("Godmode", EngineHost.GuiTexts);
        }

        [Fact]
        public void DestroyedEnemyEndsThePossession()
        {
            Open("Bang");
            Possess("Bang");
            // The possessed enemy is destroyed through the host's command, with no Exit click.
            // After one frame, the possession must be over, the camera back on the player and its
            // controller enabled.
            level.Run("destroy Bang");
            level.Frames(1);
            Assert.False(OmniPossessionManager.IsPossessed);
            Assert.Same(level.Player.transform, level.Camera.transform.parent);
            Assert.True(level.Player.GetComponent<PlayerController>().enabled);
        }

        [Fact]
        public void CameraIsPulledInFrontOfAWallBehindTheEnemy()
        {
            Open("Bang");
            GameObject bang = Possess("Bang");
            level.Frames(30);
            var cam = level.Camera.transform;
            Vector3 centre = bang.GetComponent<Enemy>().CenterTransform.position;
            // free is the camera's distance from the centre after 30 frames with nothing in the
            // way.
            float free = Vector3.Distance(cam.position, centre);
            // A wall across the view, 1.5 m behind the enemy's centre.
            Vector3 back = -cam.forward;
            var wall = new GameObject("Wall");
            // back is flattened to the horizontal so the wall stands upright even if the camera
            // looks down. LookRotation turns the wall's forward away from the enemy, and the 0.2 m
            // thickness lies along that forward.
            wall.transform.position = centre + new Vector3(back.x, 0f, back.z).normalized * 1.5f;
            wall.transform.rotation = Quaternion.LookRotation(new Vector3(back.x, 0f, back.z));
            wall.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 0.2f);
            // After 30 more frames, the camera must be over 1 m closer than before. The negative
            // dot product with the wall's forward requires it to still be on the enemy's side of
            // the wall.
            level.Frames(30);
            float pulled = Vector3.Distance(cam.position, centre);
            Assert.True(pulled < free - 1f, $"free {free}, with wall {pulled}");
            Assert.True(Vector3.Dot(cam.position - wall.transform.position, wall.transform.forward) < 0f, "camera on the enemy's side of the wall");
        }

        [Fact]
        public void MultiplayerAnnouncesTheViewAndMovesEveryVoice()
        {
            Open(true, "Bang", "Tick");
            // Each avatar's Voice Speaker child is found by name, and its local position is kept
            // for the exact restore check at the end.
            var localVoice = level.Player.transform.Find("Voice Speaker");
            var otherVoice = level.OtherAvatar.transform.Find("Voice Speaker");
            Vector3 localStart = localVoice.localPosition, otherStart = otherVoice.localPosition;
            GameObject bang = Possess("Bang");
            int viewId = bang.GetComponent<PhotonView>().ViewID;
            // Possessing publishes the enemy's PhotonView ID in the local player's OmniPossess
            // property.
            Assert.Equal(viewId, PhotonNetwork.LocalPlayer.CustomProperties["OmniPossess"]);
            // The other player possesses the Tick on its own client and announces it the same way.
            GameObject tick = level.Enemies["Tick"];
            // Only the property is set for the other player. One frame later, each voice must sit
            // 1.5 m above the enemy its player announced, the other player's included.
            level.OtherAvatar.GetComponent<PhotonView>().Owner.SetCustomProperties(new Hashtable { ["OmniPossess"] = tick.GetComponent<PhotonView>().ViewID });
            level.Frames(1);
            Assert.Equal(bang.transform.position + Vector3.up * 1.5f, localVoice.position);
            Assert.Equal(tick.transform.position + Vector3.up * 1.5f, otherVoice.position);

            Exit();
            // -1 in OmniPossess means no possession. Once both players publish it, each voice must
            // return to its exact old local position.
            level.OtherAvatar.GetComponent<PhotonView>().Owner.SetCustomProperties(new Hashtable { ["OmniPossess"] = -1 });
            level.Frames(1);
            Assert.Equal(-1, PhotonNetwork.LocalPlayer.CustomProperties["OmniPossess"]);
            Assert.Equal(localStart, localVoice.localPosition);
            Assert.Equal(otherStart, otherVoice.localPosition);
        }

        [Fact]
        public void OwnUpdateAndNativeStateRpcStopWhileTheModsRpcPasses()
        {
            // Two Ducks are opened; the second is registered as Duck2 and stays unpossessed as a
            // control.
            Open("Duck", "Duck");
            var duck = level.Enemies["Duck"].GetComponent<EnemyDuck>();
            var free = level.Enemies["Duck2"].GetComponent<EnemyDuck>();
            Possess("Duck");
            // Over 5 frames, the possessed Duck's stateTimer must not move while the free Duck's
            // grows, so only the possessed enemy's own Update is stopped.
            float possessedTimer = duck.stateTimer, freeTimer = free.stateTimer;
            level.Frames(5);
            Assert.Equal(possessedTimer, duck.stateTimer);
            Assert.True(free.stateTimer > freeTimer);
            Assert.Equal(EnemyDuck.State.Idle, duck.currentState);
            var view = duck.GetComponent<PhotonView>();
            // No frame runs between the RPC and the check, so the host must deliver RpcTarget.All
            // calls at once. The game's own state RPC is dropped, and the Duck stays Idle.
            view.RPC("UpdateStateRPC", RpcTarget.All, EnemyDuck.State.ChaseTowards);
            Assert.Equal(EnemyDuck.State.Idle, duck.currentState);
            // The same RPC passes once the manager's static flag marks it as sent by the mod. The
            // flag is cleared straight after, or later RPCs from the game would get through as
            // well.
            OmniPossessionManager.IsModSendingRPC = true;
            view.RPC("UpdateStateRPC", RpcTarget.All, EnemyDuck.State.ChaseTowards);
            OmniPossessionManager.IsModSendingRPC = false;
            Assert.Equal(EnemyDuck.State.ChaseTowards, duck.currentState);
        }

        [Fact]
        public void ElsaShrinkEndsInIdleSmallWhenItsTimerRunsOut()
        {
            Open("Elsa");
            var elsa = level.Enemies["Elsa"].GetComponent<EnemyElsa>();
            Possess("Elsa");
            // Elsa is forced mid-shrink with half a second left, and the timer must keep running
            // while possessed. After 20 frames it is still shrinking; by 35 it has reached
            // IdleSmall with stateImpulse set for the new state.
            elsa.currentState = EnemyElsa.State.TransformBigToSmall;
            elsa.stateTimer = 0.5f;
            level.Frames(20);
            Assert.Equal(EnemyElsa.State.TransformBigToSmall, elsa.currentState);
            level.Frames(15);
            Assert.Equal(EnemyElsa.State.IdleSmall, elsa.currentState);
            Assert.True(elsa.stateImpulse);
        }
    }
}
