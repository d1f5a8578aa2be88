// Duck, Elsa, SlowWalker, Hunter and BombThrower possessed from the panel and driven with the host's input.
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RepoOmniPossession.Tests
{
    public class DuckElsaSlowWalkerHunterBombThrowerTests : Driving
    {
        // Distance covered along the camera's flat heading; the sideways part stays nil.
        private float Along(Vector3 from, Vector3 to, Vector3 heading)
        {
            Vector3 d = to - from;
            // The cross product of the unit heading with the flat displacement is the sideways
            // drift, so with heading (0,0,1) a displacement of (0.01, 0.3, 2) already fails, with
            // magnitude exactly 0.01.
            Assert.True(Vector3.Cross(heading, new Vector3(d.x, 0f, d.z)).magnitude < 0.01f, "off heading: " + d);
            // The heading has no y, so any height change drops out of the dot product; the example
            // above gives 2.
            return Vector3.Dot(d, heading);
        }

        /// <summary>
        /// Called after Exit to check that the agent and health bar are back on and that the
        /// rigidbody's kinematic flag is what that enemy expects (true for the duck, false for the
        /// others).
        /// </summary>
        private static void Off(GameObject go, bool kinematic)
        {
            Assert.True(go.GetComponent<NavMeshAgent>().enabled);
            Assert.True(go.GetComponent<EnemyHealthBar>().enabled);
            Assert.Equal(kinematic, go.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void DuckWalksJumpsThenPuffsAndFliesWhileTheLeftButtonIsHeld()
        {
            Open("Duck");
            var enemy = level.Enemies["Duck"].GetComponent<Enemy>();
            // Cleared before possessing, so that the assert below shows possession itself sets
            // MasterClient, and the one after Exit shows it is put back.
            enemy.MasterClient = false;
            GameObject go = Possess("Duck");
            var duck = go.GetComponent<EnemyDuck>();
            EnemyRigidbody body = enemy.Rigidbody;
            Assert.True(enemy.MasterClient);
            Assert.False(go.GetComponent<EnemyHealthBar>().enabled);
            Vector3 heading = Heading, start = body.transform.position;
            level.Frames(30, KeyCode.W);
            Assert.Equal(EnemyDuck.State.Roam, duck.currentState);
            // Walking overrides the body's follow speed with 4.2, and thirty frames of W move the
            // body about two units straight along the heading.
            Assert.Equal(4.2f, body.overrideFollowPositionSpeed);
            Assert.InRange(Along(start, body.transform.position, heading), 1.8f, 2.2f);
            // The visible object runs 0.6 to 0.7 ahead of the rigidbody along the heading, so the
            // two are measured separately.
            Assert.InRange(Along(body.transform.position, go.transform.position, heading), 0.6f, 0.7f);
            level.Frames(1, KeyCode.Space);
            // Space aims the jump's stuck-trigger direction along the camera heading.
            Assert.True(Vector3.Distance(heading, enemy.Jump.stuckTriggerDirection) < 0.01f);
            level.Frames(1, KeyCode.R);
            Assert.Equal(1, duck.idleBreakers);

            // In single player the only target is the local avatar; starting the attack also
            // releases any grab once.
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyDuck.State.AttackStart, duck.currentState);
            Assert.Same(level.Avatar, duck.playerTarget);
            Assert.Equal(1, body.grabReleases);
            // After 31 frames of holding the button the duck is transforming and both gravity
            // flags are off, so it can rise.
            level.Frames(30, KeyCode.Mouse0);
            Assert.Equal(EnemyDuck.State.Transform, duck.currentState);
            Assert.False(body.gravity || body.rb.useGravity);
            float low = body.transform.position.y;
            // Held 80 frames longer, it chases at the faster 7.5 follow speed and has climbed more
            // than one unit above the height taken at the start of the transform.
            level.Frames(80, KeyCode.Mouse0);
            Assert.Equal(EnemyDuck.State.ChaseTowards, duck.currentState);
            Assert.Equal(7.5f, body.overrideFollowPositionSpeed);
            Assert.True(body.transform.position.y > low + 1f, "puffed up");
            // Releasing the button for one frame starts DeTransform and gives gravity back on both
            // the body and its rigidbody.
            level.Frames(1);
            Assert.Equal(EnemyDuck.State.DeTransform, duck.currentState);
            Assert.True(body.gravity && body.rb.useGravity);

            Exit();
            // Left in Idle, which the duck's own Update (running again) turns into Roam.
            Assert.Equal(EnemyDuck.State.Roam, duck.currentState);
            Assert.False(enemy.MasterClient);
            // The duck is the one enemy here whose rigidbody ends kinematic after Exit.
            Off(go, true);
        }

        [Fact]
        public void DuckAttackTargetsThePlayerInFrontAndTellsTheRoom()
        {
            // Multiplayer puts a second avatar in the level, which the attack picks over the local
            // one.
            Open(true, "Duck");
            var duck = Possess("Duck").GetComponent<EnemyDuck>();
            level.Frames(1, KeyCode.Mouse0);
            Assert.Same(level.OtherAvatar, duck.playerTarget);
            // The target RPC carries the chosen player's view ID as its first argument.
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.method == "UpdatePlayerTargetRPC" && (int)r.args[0] == level.OtherAvatar.photonView.ViewID);
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.method == "UpdateStateRPC" && r.args[0].Equals(EnemyDuck.State.AttackStart));
            Assert.Equal(EnemyDuck.State.AttackStart, duck.currentState);
            // The flag that marks the mod's own RPC sends is cleared again once the sends are
            // done.
            Assert.False(OmniPossessionManager.IsModSendingRPC);
        }

        [Fact]
        public void ElsaWalksBarksJumpsAndLooksUnder()
        {
            Open("Elsa");
            GameObject go = Possess("Elsa");
            var elsa = go.GetComponent<EnemyElsa>();
            Vector3 heading = Heading, start = go.transform.position;
            level.Frames(30, KeyCode.W);
            // Elsa covers 7.8 to 7.9 units in the same thirty frames the duck covers about two, so
            // each enemy keeps its own walk speed.
            Assert.InRange(Along(start, go.transform.position, heading), 7.8f, 7.9f);
            Assert.Equal(EnemyElsa.State.RoamSmall, elsa.currentState);
            // One frame with no keys is enough to drop her from RoamSmall back to IdleSmall.
            level.Frames(1);
            Assert.Equal(EnemyElsa.State.IdleSmall, elsa.currentState);
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal(1, elsa.barks);
            level.Frames(1, KeyCode.Space);
            Assert.True(Vector3.Distance(heading, elsa.enemy.Jump.stuckTriggerDirection) < 0.01f);
            level.Frames(1, KeyCode.E);
            // Looking under switches her rigidbody gravity off; Exit turns it back on.
            Assert.Equal(EnemyElsa.State.GoToPlayerUnderSmall, elsa.currentState);
            Assert.False(go.GetComponent<Rigidbody>().useGravity);

            Exit();
            Assert.True(go.GetComponent<Rigidbody>().useGravity);
            Off(go, false);
        }

        // The left button grows and shrinks her; the patch ends either transform when the RPC's timer runs out.
        [Fact]
        public void ElsaGrowsAndShrinksThroughThePatchTimer()
        {
            Open("Elsa");
            GameObject go = Possess("Elsa");
            var elsa = go.GetComponent<EnemyElsa>();
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyElsa.State.TransformSmallToBig, elsa.currentState);
            // Growing starts a 15 angry timer and doubles her height right away, before the
            // transform state ends.
            Assert.Equal(15f, elsa.angryTimer);
            Assert.Equal(2f, go.transform.localScale.y);
            // Walking does not cut the transform short: it still holds after 50 frames and ends
            // only by the 65th.
            level.Frames(50, KeyCode.W);
            Assert.Equal(EnemyElsa.State.TransformSmallToBig, elsa.currentState);
            level.Frames(15, KeyCode.W);
            Assert.Equal(EnemyElsa.State.GoToPlayerBig, elsa.currentState);
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyElsa.State.TransformBigToSmall, elsa.currentState);
            // Shrinking restores a height of 1 at once, and the transform back runs the same 50 to
            // 65 frames as growing.
            Assert.Equal(1f, go.transform.localScale.y);
            level.Frames(50);
            Assert.Equal(EnemyElsa.State.TransformBigToSmall, elsa.currentState);
            level.Frames(15);
            Assert.Equal(EnemyElsa.State.IdleSmall, elsa.currentState);

            // Shrinking counts as small: the left button grows her again, and E in the same frame takes her new size.
            level.Frames(1, KeyCode.Mouse0);
            level.Frames(1);
            level.Frames(1, KeyCode.Mouse0);
            level.Frames(1);
            level.Frames(1, KeyCode.Mouse0, KeyCode.E);
            Assert.Equal(EnemyElsa.State.LookUnderStartBig, elsa.currentState);
            Assert.Equal(2f, go.transform.localScale.y);
        }

        [Fact]
        public void SlowWalkerWalksAndEachKeySendsItsState()
        {
            Open("SlowWalker");
            GameObject go = Possess("SlowWalker");
            var walker = go.GetComponent<EnemySlowWalker>();
            var animator = go.GetComponent<Animator>();
            Vector3 heading = Heading, start = go.transform.position;
            level.Frames(30, KeyCode.W);
            // The slow walker covers only 0.7 to 0.8 units in thirty frames and ends facing the
            // heading almost exactly.
            Assert.InRange(Along(start, go.transform.position, heading), 0.7f, 0.8f);
            Assert.True(Vector3.Dot(go.transform.forward, heading) > 0.99f);
            Assert.Equal(1.5f, animator.GetFloat("Speed"));
            // Shift with W sets the animator's velocity to 4; a frame with no keys then resets
            // Speed to 0.
            level.Frames(1, KeyCode.LeftShift, KeyCode.W);
            Assert.Equal(4f, animator.GetFloat("velocity"));
            level.Frames(1);
            Assert.Equal(0f, animator.GetFloat("Speed"));

            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemySlowWalker.State.Attack, walker.currentState);
            // E is ignored while the attack plays; the attack runs out to Roam 48 frames later.
            level.Frames(1, KeyCode.E);
            Assert.Equal(EnemySlowWalker.State.Attack, walker.currentState);
            level.Frames(48);
            Assert.Equal(EnemySlowWalker.State.Roam, walker.currentState);
            level.Frames(1, KeyCode.E);
            Assert.Equal(EnemySlowWalker.State.LookUnder, walker.currentState);
            level.Frames(1, KeyCode.Q);
            Assert.Equal(EnemySlowWalker.State.Sneak, walker.currentState);
            level.Frames(1, KeyCode.R);
            // R starts the stuck attack, which is still running after 146 frames and back to Roam
            // by the 151st.
            Assert.Equal(EnemySlowWalker.State.StuckAttack, walker.currentState);
            level.Frames(145);
            Assert.Equal(EnemySlowWalker.State.StuckAttack, walker.currentState);
            level.Frames(5);
            Assert.Equal(EnemySlowWalker.State.Roam, walker.currentState);
            Assert.False(OmniPossessionManager.IsModSendingRPC);

            Exit();
            Off(go, false);
        }

        [Fact]
        public void HunterWalksAimsShootsInvestigatesAndLeaves()
        {
            Open(true, "Hunter");
            GameObject go = Possess("Hunter");
            var hunter = go.GetComponent<EnemyHunter>();
            EnemyRigidbody body = hunter.enemy.Rigidbody;
            Vector3 heading = Heading, start = go.transform.position;
            level.Frames(30, KeyCode.W);
            Assert.InRange(Along(start, go.transform.position, heading), 0.7f, 0.8f);
            Assert.Equal(EnemyHunter.State.Roam, hunter.currentState);
            // The hunter walks at 1.5, the same value sent to the body's follow speed and to the
            // animator, and the body stays within 0.1 of the object.
            Assert.Equal(1.5f, body.overrideFollowPositionSpeed);
            Assert.Equal(1.5f, go.GetComponent<Animator>().GetFloat("Speed"));
            Assert.True(Vector3.Distance(body.transform.position, go.transform.position) < 0.1f);
            level.Frames(1);
            Assert.Equal(EnemyHunter.State.Idle, hunter.currentState);
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal(EnemyHunter.State.Aim, hunter.currentState);
            // RPCs counted here so the next check looks only at what is sent while aiming.
            int sent = PhotonNetwork.SentRpcs.Count;
            level.Frames(5, KeyCode.W, KeyCode.Mouse1);
            Assert.Equal(EnemyHunter.State.Aim, hunter.currentState);
            // Holding W while aiming neither leaves Aim nor sends a Roam state.
            Assert.DoesNotContain(PhotonNetwork.SentRpcs.Skip(sent), r => r.args[0].ToString() == "Roam");

            // Mouse input is scaled by 3.5 degrees per unit, so 10/3.5 on each axis for one frame
            // turns the yaw from 180 to 190 and tilts the aim to 10.
            level.Mouse(10f / 3.5f, 10f / 3.5f);
            level.Frames(1);
            level.Mouse(0f, 0f);
            Assert.Equal(190f, go.transform.eulerAngles.y, 2);
            Assert.Equal(10f, hunter.verticalAimTransform.localEulerAngles.x, 2);
            Assert.Equal(190f, hunter.horizontalAimTarget.eulerAngles.y, 2);
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyHunter.State.Shoot, hunter.currentState);
            // The shot sets the investigate point to where it landed, which is also where the hurt
            // collider is placed.
            Assert.Equal(1, hunter.shotsReceived);
            Assert.Equal(hunter.investigatePoint, hunter.lastShotPosition);
            Assert.True(Vector3.Distance(hunter.investigatePoint, hunter.hurtCollider.transform.position) < 0.001f);
            Assert.True(hunter.shootFast);
            level.Frames(5, KeyCode.W);
            // Five frames of W after shooting leave the hunter in Shoot.
            Assert.Equal(EnemyHunter.State.Shoot, hunter.currentState);
            level.Frames(1, KeyCode.E);
            Assert.Equal(EnemyHunter.State.Investigate, hunter.currentState);
            level.Frames(1, KeyCode.R);
            Assert.Equal(EnemyHunter.State.LeaveStart, hunter.currentState);

            // Only one frame after clicking exit, the hurt collider has already been switched off.
            level.Click("Exit possession");
            level.Frames(1);
            Assert.False(hunter.hurtCollider.gameObject.activeSelf);
            Off(go, false);
        }

        [Fact]
        public void HunterShotHurtsTheEnemyInItsSights()
        {
            Open("Hunter", "Duck");
            var hunter = Possess("Hunter").GetComponent<EnemyHunter>();
            GameObject duck = level.Enemies["Duck"];
            // Turn from the player (yaw 180) to the duck beside it (yaw 90), level.
            level.Mouse(-90f / 3.5f, 20f / 3.5f);
            level.Frames(1);
            level.Mouse(0f, 0f);
            level.Frames(1, KeyCode.Mouse0);
            // The shot takes the duck from full health to 50 while the hunter's own health stays
            // at 100.
            Assert.Equal(50, duck.GetComponent<EnemyHealth>().health);
            Assert.Equal(100, hunter.GetComponent<EnemyHealth>().health);
            Assert.True(Vector3.Distance(hunter.lastShotPosition, duck.GetComponent<Collider>().bounds.center) < 1f);
        }

        [Fact]
        public void BombThrowerHuntsChasesDigsAndGrowsItsHead()
        {
            Open("BombThrower");
            GameObject go = Possess("BombThrower");
            var bomb = go.GetComponent<EnemyBombThrower>();
            Vector3 heading = Heading, start = go.transform.position;
            level.Frames(30, KeyCode.W);
            // The bomb thrower covers 1.45 to 1.55 units in thirty frames and walks in Hunt with
            // the local avatar as target.
            Assert.InRange(Along(start, go.transform.position, heading), 1.45f, 1.55f);
            Assert.Equal(EnemyBombThrower.State.Hunt, bomb.currentState);
            Assert.Same(level.Avatar, bomb.playerTarget);
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyBombThrower.State.Chase, bomb.currentState);
            // Mouse1 held for three frames reaches Dig; a frame with no keys then returns it to
            // Idle.
            level.Frames(3, KeyCode.Mouse1);
            Assert.Equal(EnemyBombThrower.State.Dig, bomb.currentState);
            level.Frames(1);
            Assert.Equal(EnemyBombThrower.State.Idle, bomb.currentState);
            level.Frames(1, KeyCode.E);
            Assert.True(bomb.headGrown);
            // A frame with no keys between the two presses, so the second E toggles the head back
            // down.
            level.Frames(1);
            level.Frames(1, KeyCode.E);
            Assert.False(bomb.headGrown);

            Exit();
            // Exit hands rotation back to the nav agent.
            Assert.True(go.GetComponent<NavMeshAgent>().updateRotation);
            Off(go, false);
        }
    }
}
