// SlowMouth (roam, attach, puke, detach) and Oogly (flight; spotted, dive, wrestle) driven from the panel in the host.
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RepoOmniPossession.Tests
{
    public class SlowMouthOoglyTests : Driving
    {
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z).normalized;
        private Vector3 CamForward => level.Camera.transform.forward;

        /// <summary>
        /// Builds a level with one SlowMouth, possesses it and drives it onto a player. The player
        /// is put one unit ahead of the origin at (0,0,1). A single E frame starts Attack, and 30
        /// more frames must reach Attached. With multiplayer true the later tests show the attach
        /// goes to the other avatar instead of the local one. Every attach test starts here, so the
        /// attack must still finish within those 30 frames.
        /// </summary>
        private EnemySlowMouth AttachedSlowMouth(bool multiplayer)
        {
            Open(multiplayer, "SlowMouth");
            var mouth = Possess("SlowMouth").GetComponent<EnemySlowMouth>();
            level.Player.transform.position = new Vector3(0f, 0f, 1f);
            level.Frames(1, KeyCode.E);
            Assert.Equal("Attack", State(mouth));
            level.Frames(30);
            Assert.Equal("Attached", State(mouth));
            return mouth;
        }

        [Fact]
        public void SlowMouthRoamsAlongTheCameraAndExitHandsItBack()
        {
            Open("SlowMouth");
            var go = level.Enemies["SlowMouth"];
            var mouth = go.GetComponent<EnemySlowMouth>();
            var enemy = go.GetComponent<Enemy>();
            var body = mouth.enemyRigidbody.rb;
            // The master flag is cleared before possession so the asserts below prove that
            // possession turns it on and Exit turns it back off.
            enemy.MasterClient = false;
            Possess("SlowMouth");
            // Possession must leave the body on physics and pause the spawn timer at infinity. It
            // must also hide the health bar and start in Idle.
            Assert.False(body.isKinematic);
            Assert.True(enemy.MasterClient);
            Assert.Equal(float.PositiveInfinity, enemy.EnemyParent.SpawnedTimer);
            Assert.False(go.GetComponent<EnemyHealthBar>().enabled);
            Assert.Equal("Idle", State(mouth));

            // A two-unit mouse turn over 10 frames, then zero input, fixes a camera yaw other than
            // the starting one before the walk is measured.
            level.Mouse(2f, 0f);
            level.Frames(10);
            level.Mouse(0f, 0f);
            Vector3 start = go.transform.position;
            level.Frames(30, KeyCode.W);
            Vector3 dir = Flat(CamForward);
            // The flat displacement over 30 frames of W must lie within about 8 degrees of the
            // flat camera forward (dot above 0.99). The body yaw must match the camera yaw to one
            // decimal.
            Assert.True(Vector3.Dot(Flat(go.transform.position - start), dir) > 0.99f);
            Assert.Equal(level.Camera.transform.eulerAngles.y, go.transform.eulerAngles.y, 1);
            Assert.Equal("Roam", State(mouth));
            // While roaming, the agent destination is kept three units ahead along the camera. For
            // example, at the origin facing +z it would be (0,0,3).
            Assert.True(Vector3.Distance(go.transform.position + dir * 3f, F<Vector3>(mouth, "agentDestination")) < 0.01f);
            Assert.Equal(SlowMouthController.NormalMoveSpeed, Vector3.Dot(body.linearVelocity, dir), 1);
            // The NavMeshAgent component stays disabled during possession, and the enemy's agent
            // disableTimer reads exactly 0.2 after the walk.
            Assert.False(go.GetComponent<NavMeshAgent>().enabled);
            Assert.Equal(0.2f, enemy.NavMeshAgent.disableTimer);

            // Shift raises the speed along the camera to SprintMoveSpeed. Space lifts the follow
            // target to a local height of 1.9, which must carry the body above 1.5.
            level.Frames(30, KeyCode.W, KeyCode.LeftShift, KeyCode.Space);
            Assert.Equal(SlowMouthController.SprintMoveSpeed, Vector3.Dot(body.linearVelocity, dir), 1);
            Assert.Equal(1.9f, mouth.followTarget.localPosition.y, 2);
            Assert.True(body.position.y > 1.5f, "body " + body.position.y);
            // The only effect of one R frame checked here is that it resets the idle-breaker voice
            // cooldown to 10.
            level.Frames(1, KeyCode.R);
            Assert.Equal(10f, F<float>(mouth, "idleBreakerVOCooldown"));
            // Holding left click for 5 frames enters IdlePuke with a 0.5 state timer and records
            // Idle as the state to return to. Twenty quiet frames later it has returned.
            level.Frames(5, KeyCode.Mouse0);
            Assert.Equal("IdlePuke", State(mouth));
            Assert.Equal(0.5f, F<float>(mouth, "stateTimer"));
            Assert.Equal(EnemySlowMouth.State.Idle, F<EnemySlowMouth.State>(mouth, "idlePukePreviousState"));
            level.Frames(20);
            Assert.Equal("Idle", State(mouth));

            // Exit hands control back: master flag off, agent on with updateRotation, and health
            // bar shown. The transform is placed under the body at floor height, ignoring the
            // body's y, within 0.01.
            Exit();
            Assert.False(enemy.MasterClient);
            Assert.True(go.GetComponent<NavMeshAgent>().enabled);
            Assert.True(go.GetComponent<NavMeshAgent>().updateRotation);
            Assert.True(go.GetComponent<EnemyHealthBar>().enabled);
            Vector3 under = body.position;
            Assert.True(Vector3.Distance(new Vector3(under.x, 0f, under.z), go.transform.position) < 0.01f);
        }

        [Fact]
        public void SlowMouthAttachesToTheLocalPlayerAndShowsIt()
        {
            var mouth = AttachedSlowMouth(false);
            // Attached to the local player, the mouth targets the local avatar and its transform.
            // It sets timers of 60 (attach), 999 (state) and 0.5 (hidden). Its own collider,
            // animator object and physics are all switched off.
            Assert.Same(level.Avatar, F<PlayerAvatar>(mouth, "playerTarget"));
            Assert.Same(level.Player.transform, F<Transform>(mouth, "currentTarget"));
            Assert.Equal(60f, F<float>(mouth, "attachedTimer"));
            Assert.Equal(999f, F<float>(mouth, "stateTimer"));
            Assert.Equal(0.5f, F<float>(mouth, "enemyHiddenTimer"));
            Assert.False(mouth.enemyCollider.enabled);
            Assert.False(mouth.enemySlowMouthAnim.gameObject.activeSelf);
            Assert.Equal("Attached", mouth.enemySlowMouthAnim.animState);
            Assert.True(mouth.enemyRigidbody.rb.isKinematic);
            // On the host's own avatar the attached visual keeps its local parent inactive, while
            // the other top jaw renders with shadows on.
            var attached = level.Avatar.playerAvatarVisuals.GetComponentInChildren<EnemySlowMouthAttached>(true);
            Assert.False(attached.localParentTransform.gameObject.activeSelf);
            var jaw = attached.otherTopJawTransform.GetComponent<Renderer>();
            Assert.True(jaw.gameObject.activeInHierarchy && jaw.enabled && jaw.shadowCastingMode == UnityEngine.Rendering.ShadowCastingMode.On);
            Assert.True(level.Avatar.playerAvatarVisuals.GetComponent<Renderer>().enabled);

            // Moving the player and turning the camera must not stick. After the turn the player
            // is back at (0,0,1) and the mouth keeps its rotation. The player yaw equals CameraYaw
            // % 360, so a yaw of 370 reads 10.
            level.Player.transform.position = new Vector3(5f, 0f, 5f);
            Quaternion mouthTurn = mouth.transform.rotation;
            level.Mouse(2f, 0f);
            level.Frames(2);
            level.Mouse(0f, 0f);
            level.Frames(1);
            Assert.Equal(new Vector3(0f, 0f, 1f), level.Player.transform.position);
            Assert.Equal(mouthTurn, mouth.transform.rotation);
            Assert.Equal(OmniPossessionManager.CameraYaw % 360f, level.Player.transform.eulerAngles.y, 1);
        }

        [Fact]
        public void SlowMouthPukesFromTheHostsHeadAlongTheCamera()
        {
            var mouth = AttachedSlowMouth(false);
            // One left-click frame raises the puke active timer from 0 to 0.2, and the mouth stays
            // Attached.
            Assert.Equal(0f, mouth.semiPuke.pukeActiveTimer);
            level.Frames(1, KeyCode.Mouse0);
            // The puke starts 1.35 above the player at (0,0,1), 0.45 along the camera forward
            // tilted up by 0.06 and renormalised. With a flat +z forward, aim is about (0, 0.0599,
            // 0.9982), giving a start near (0, 1.377, 1.449).
            Vector3 aim = (CamForward + Vector3.up * 0.06f).normalized;
            Assert.Equal(0.2f, mouth.semiPuke.pukeActiveTimer);
            Assert.True(Vector3.Distance(new Vector3(0f, 1.35f, 1f) + aim * 0.45f, mouth.semiPuke.pukePosition) < 0.01f);
            Assert.True(Vector3.Dot(mouth.semiPuke.pukeRotation * Vector3.forward, aim) > 0.999f);
            Assert.Equal("Attached", State(mouth));
        }

        [Fact]
        public void SlowMouthDetachesInFrontOfTheOtherPlayerInMultiplayer()
        {
            // In multiplayer the attach goes to the other avatar. It is announced by RPC: first
            // the target by that avatar's PhotonView id, then the Attached state.
            var mouth = AttachedSlowMouth(true);
            var other = level.OtherAvatar;
            var view = mouth.GetComponent<PhotonView>();
            Assert.Same(other, F<PlayerAvatar>(mouth, "playerTarget"));
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.method == "UpdatePlayerTargetRPC" && (int)r.args[0] == other.photonView.ViewID);
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.method == "UpdateStateRPC" && r.args[0].Equals(EnemySlowMouth.State.Attached));
            var attaching = F<EnemySlowMouthAttaching>(mouth, "enemySlowMouthAttaching");
            var attached = other.playerAvatarVisuals.GetComponentInChildren<EnemySlowMouthAttached>(true);
            Assert.NotNull(attaching);

            // Q detaches. The attaching helper ends finished and not attached, and it and the
            // attached visual are destroyed. Destroyed Unity objects compare equal to null even
            // while references to them are still held.
            level.Frames(1, KeyCode.Q);
            Assert.True(attaching.finished && !attaching.attached);
            Assert.True(attaching == null && attached == null && attached.otherTopJawTransform == null);
            Assert.Null(F<EnemySlowMouthAttaching>(mouth, "enemySlowMouthAttaching"));
            // The mouth reappears 1.15 above the other avatar's feet and one unit along its
            // forward. Physics, collider and animator come back on, and the state is Idle.
            Vector3 spawn = other.transform.position + Vector3.up * 1.15f + other.transform.forward;
            var body = mouth.enemyRigidbody.rb;
            Assert.True(Vector3.Distance(spawn, body.position) < 0.01f && Vector3.Distance(spawn, mouth.transform.position) < 0.01f);
            Assert.False(body.isKinematic);
            Assert.True(mouth.enemyCollider.enabled && mouth.enemySlowMouthAnim.gameObject.activeSelf);
            Assert.Equal("Idle", State(mouth));
            // A state RPC sent from outside the controller leaves the possessed mouth in Idle.
            view.RPC("UpdateStateRPC", RpcTarget.All, EnemySlowMouth.State.Chase);
            Assert.Equal("Idle", State(mouth));
        }

        [Fact]
        public void SlowMouthsOwnUpdateGivesWayToTheManagedOne()
        {
            // Of two SlowMouths only the first is possessed. The free one, put into Idle, reaches
            // Roam by itself within 3 frames, while the possessed one stays Idle.
            Open("SlowMouth", "SlowMouth");
            var mouth = Possess("SlowMouth").GetComponent<EnemySlowMouth>();
            var free = level.Enemies["SlowMouth2"].GetComponent<EnemySlowMouth>();
            free.UpdateStateRPC(EnemySlowMouth.State.Idle);
            level.Frames(3);
            Assert.Equal("Roam", State(free));
            Assert.Equal("Idle", State(mouth));
            // Only the possessed mouth gets the 0.1 zero-gravity override. Its previous follow
            // point is kept equal to the current follow target position.
            Assert.Equal(0.1f, mouth.physGrabObject.overrideZeroGravityTimer);
            Assert.Equal(0f, free.physGrabObject.overrideZeroGravityTimer);
            Assert.Equal(mouth.followTarget.position, F<Vector3>(mouth, "followPointPositionPrev"));
        }

        [Fact]
        public void OoglyFliesAlongTheCameraAndExitDespawns()
        {
            Open("Oogly");
            var go = level.Enemies["Oogly"];
            var oogly = go.GetComponent<EnemyOogly>();
            var enemy = go.GetComponent<Enemy>();
            // As with the SlowMouth, clearing the master flag first shows that possession sets it.
            enemy.MasterClient = false;
            Possess("Oogly");
            var rb = oogly.rb;
            // The Oogly flies on physics with neither kinematic mode nor gravity, and starts in
            // Idle with the idle hand pose.
            Assert.False(rb.isKinematic || rb.useGravity);
            Assert.True(enemy.MasterClient);
            Assert.Equal("Idle", State(oogly));
            Assert.Equal("idle", oogly.handPose.currentPose);

            level.Mouse(2f, 0f);
            level.Frames(10);
            level.Mouse(0f, 0f);
            // After the turn, 60 frames of W must move it along the flat camera forward at 5 to 15
            // units per second under the omni_move drag. The spotlight timer must stay at 0.2 and
            // the spawn timer stay paused.
            Vector3 start = rb.position;
            level.Frames(60, KeyCode.W);
            Assert.True(Vector3.Dot(Flat(rb.position - start), Flat(CamForward)) > 0.99f);
            Assert.InRange(rb.velocity.magnitude, 5f, 15f);
            Assert.Equal("omni_move", oogly.physicsController.dragOverrideName);
            Assert.Equal(0.2f, F<float>(oogly, "spotlightOnTimer"));
            Assert.True(enemy.EnemyParent.spawnedTimerPause > 0f);
            // Sprint with Space raises the speed to 15.5 to 20 and climbs above one unit. C alone
            // then turns the vertical velocity negative.
            level.Frames(60, KeyCode.W, KeyCode.LeftShift, KeyCode.Space);
            Assert.InRange(rb.velocity.magnitude, 15.5f, 20f);
            Assert.True(rb.position.y > 1f && rb.velocity.y > 0f);
            level.Frames(60, KeyCode.C);
            Assert.True(rb.velocity.y < 0f);
            // Thirty frames without input must brake it below 2 units per second under the
            // omni_brake drag.
            level.Frames(30);
            Assert.True(rb.velocity.magnitude < 2f);
            Assert.Equal("omni_brake", oogly.physicsController.dragOverrideName);

            // Exit ends the Oogly rather than handing it back. It enters Despawn with a 0.001
            // maximum state timer and a pending state start, and the master flag is cleared.
            Exit();
            Assert.Equal("Despawn", State(oogly));
            Assert.False(enemy.MasterClient);
            Assert.Equal(0.001f, F<float>(oogly, "stateTimerMax"));
            Assert.True(F<bool>(oogly, "stateStart"));
        }

        [Fact]
        public void OoglySpotsDivesAndWrestlesTheOtherPlayerInView()
        {
            Open(true, "Oogly");
            var oogly = Possess("Oogly").GetComponent<EnemyOogly>();
            var other = level.OtherAvatar;
            // The test relies on this turn of -1.0534 units over 10 frames putting the other
            // avatar in the crosshair, since one click must then lock onto it.
            level.Mouse(-1.0534f, 0f);
            level.Frames(10);
            level.Mouse(0f, 0f);
            level.Frames(1, KeyCode.Mouse0);
            // Clicking spots the avatar: state Evil, spotted hand pose and omni_spotted drag.
            // Twenty-seven frames later it is in Teleport with the attack pose.
            Assert.Equal("Evil", State(oogly));
            Assert.Same(other, F<PlayerAvatar>(oogly, "targetPlayer"));
            Assert.Equal("spotted", oogly.handPose.currentPose);
            Assert.Equal("omni_spotted", oogly.physicsController.dragOverrideName);
            level.Frames(27);
            Assert.Equal("Teleport", State(oogly));
            Assert.Equal("attack", oogly.handPose.currentPose);
            level.Frames(1);
            // One frame into the dive, the hurt collider is on and the velocity points within
            // about 25 degrees of the target (dot above 0.9).
            Assert.True(oogly.hurtCollider.gameObject.activeSelf);
            Assert.True(Vector3.Dot(oogly.rb.velocity.normalized, (other.transform.position - oogly.rb.position).normalized) > 0.9f);
            // The loop gives the dive up to 90 frames and stops as soon as it reaches Wrestle, so
            // the later frame counts start from the grab.
            for (int i = 0; i < 90 && State(oogly) != "Wrestle"; i++) level.Frames(1);
            Assert.Equal("Wrestle", State(oogly));
            Assert.Same(other, F<PlayerAvatar>(oogly, "grabbedPlayer"));
            Assert.True(other.tumble.isTumbling);
            level.Frames(1);
            // The grabbed avatar tumbles. One frame into the wrestle it reads 85 health with a 1.5
            // tumble override, and forty frames later it reads 70.
            Assert.Equal(85, other.playerHealth.health);
            Assert.Equal(1.5f, other.tumble.tumbleOverrideTimer);
            level.Frames(40);
            Assert.Equal(70, other.playerHealth.health);

            // Right click lets go: Idle, no grabbed or target player, hurt collider off and idle
            // pose.
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal("Idle", State(oogly));
            Assert.Null(F<PlayerAvatar>(oogly, "grabbedPlayer"));
            Assert.Null(F<PlayerAvatar>(oogly, "targetPlayer"));
            Assert.False(oogly.hurtCollider.gameObject.activeSelf);
            Assert.Equal("idle", oogly.handPose.currentPose);
        }

        [Fact]
        public void OoglyDiveWrestlesTheEnemyItTouchesNotTheFarLockedPlayer()
        {
            Open("Oogly", "SlowMouth");
            // Placed at (0.4,0,6), the Oogly locks onto the local avatar on click. Within 30
            // frames, though, it wrestles the SlowMouth, which drops to 75 health. No player is
            // grabbed and the local avatar does not tumble.
            level.Enemies["Oogly"].transform.position = new Vector3(0.4f, 0f, 6f);
            var oogly = Possess("Oogly").GetComponent<EnemyOogly>();
            level.Frames(1, KeyCode.Mouse0);
            Assert.Same(level.Avatar, F<PlayerAvatar>(oogly, "targetPlayer"));
            level.Frames(30);
            Assert.Equal("Wrestle", State(oogly));
            Assert.Equal(75, level.Enemies["SlowMouth"].GetComponent<Enemy>().Health.health);
            Assert.Null(F<PlayerAvatar>(oogly, "grabbedPlayer"));
            Assert.False(level.Avatar.tumble.isTumbling);
        }

        [Fact]
        public void OoglyStateChangesPassOnlyWithTheModsFlag()
        {
            Open("Oogly", "Oogly");
            var oogly = Possess("Oogly").GetComponent<EnemyOogly>();
            var free = level.Enemies["Oogly2"].GetComponent<EnemyOogly>();
            // After 130 frames the free Oogly has reached Evil by itself, while the possessed one
            // stays Idle.
            level.Frames(130);
            Assert.Equal("Evil", State(free));
            Assert.Equal("Idle", State(oogly));
            // Neither a direct StateSet nor a StateSetRPC moves the possessed Oogly. Only with
            // IsModSendingRPC set does StateSet pass, and the flag is cleared right after so later
            // calls are blocked again.
            oogly.StateSet(EnemyOogly.State.Wrestle);
            oogly.GetComponent<PhotonView>().RPC("StateSetRPC", RpcTarget.All, EnemyOogly.State.Wrestle);
            Assert.Equal("Idle", State(oogly));
            OmniPossessionManager.IsModSendingRPC = true;
            oogly.StateSet(EnemyOogly.State.Wrestle);
            OmniPossessionManager.IsModSendingRPC = false;
            Assert.Equal("Wrestle", State(oogly));
        }
    }
}
