// HeadGrabber, HeartHugger, Hidden, Shadow, Spinny and Tick possessed from the panel and driven with the host's input.
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RepoOmniPossession.Tests
{
    public class HeadGrabberHeartHuggerHiddenShadowSpinnyTickTests : Driving
    {
        // Moved `dist` (±2 %) along the camera's flat heading `dir`.
        private static void Moved(Vector3 from, Vector3 to, Vector3 dir, float dist)
        {
            // The dot product is the distance along the unit heading, and the ±2 % band for 1.75
            // accepts 1.715 to 1.785.
            Vector3 d = to - from;
            Assert.InRange(Vector3.Dot(d, dir), dist * 0.98f, dist * 1.02f);
            // What remains after removing the along-heading part is the sideways drift, which must
            // stay under 0.01.
            Assert.True((d - dir * Vector3.Dot(d, dir)).magnitude < 0.01f, "off the heading: " + d);
        }

        /// <summary>
        /// Checks, after Exit, that the health bar and agent are back and that the rigidbody's
        /// kinematic flag matches the enemy; only the Hidden passes true.
        /// </summary>
        private static void Restored(GameObject go, bool kinematic = false)
        {
            Assert.True(go.GetComponent<EnemyHealthBar>().enabled);
            Assert.True(go.GetComponent<NavMeshAgent>().enabled);
            Assert.Equal(kinematic, go.GetComponent<Rigidbody>().isKinematic);
        }

        [Fact]
        public void TickWalksBitesRunsAwayAndIsFreedByItsOwnUpdate()
        {
            Open("Tick");
            GameObject go = Possess("Tick");
            var tick = go.GetComponent<EnemyTick>();
            // The health bar is hidden for as long as the enemy is possessed.
            Assert.False(go.GetComponent<EnemyHealthBar>().enabled);
            Vector3 dir = Heading, at = go.transform.position;
            level.Frames(30, KeyCode.W);
            Moved(at, go.transform.position, dir, 2.5f);
            Assert.Equal("Roam", State(tick));
            // The tick walks 2.5 units in thirty frames with its nav agent switched off.
            Assert.False(go.GetComponent<NavMeshAgent>().enabled);
            level.Frames(1);
            Assert.Equal("Idle", State(tick));

            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("Bite", State(tick));
            Assert.True(tick.stateImpulse);
            at = go.transform.position;
            level.Frames(10, KeyCode.W);
            // While biting, ten frames of W leave the tick exactly where it was.
            Assert.Equal(at, go.transform.position);
            level.Frames(1, KeyCode.Q);
            Assert.Equal("RunAway", State(tick));
            // RunAway runs out on its own after 62 frames and leaves the tick in Idle, from which
            // W walks it again.
            level.Frames(62);
            Assert.Equal("Idle", State(tick));
            level.Frames(1, KeyCode.W);
            Assert.Equal("Roam", State(tick));
            Exit();
            Restored(go);
        }

        [Fact]
        public void HeadGrabberWalksSprintsJumpsAttacksAndTurns()
        {
            Open("HeadGrabber");
            GameObject go = Possess("HeadGrabber");
            var hg = go.GetComponent<EnemyHeadGrabber>();
            Vector3 dir = Heading, at = go.transform.position;
            level.Frames(30, KeyCode.W);
            Moved(at, go.transform.position, dir, 1.75f);
            Assert.Equal("Roam", State(hg));
            Assert.True(hg.stateImpulse);
            at = go.transform.position;
            // Sprinting covers the same 1.75 units in 12 frames that walking covered in 30, so
            // about 2.5 times the pace.
            level.Frames(12, KeyCode.W, KeyCode.LeftShift);
            Moved(at, go.transform.position, dir, 1.75f);
            Assert.Equal("RoamFast", State(hg));
            at = go.transform.position;
            level.Frames(1, KeyCode.Space);
            // The jump is measured along the grabber's own forward and moves it one unit.
            Moved(at, go.transform.position, go.transform.forward, 1f);
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("Attack", State(hg));
            // Attack and idle breaker each pick a random type from 0 to 2.
            Assert.InRange(hg.attackType, 0, 2);
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal("IdleBreaker", State(hg));
            Assert.InRange(hg.idleBreakerType, 0, 2);
            // The idle breaker ignores W, still holds after 55 frames and ends in Idle within six
            // more.
            level.Frames(55, KeyCode.W);
            Assert.Equal("IdleBreaker", State(hg));
            level.Frames(6);
            Assert.Equal("Idle", State(hg));

            // Mouse 2 for five frames at 3.5 degrees per unit turns the yaw by 35, from 180 to
            // 215, for both the rotation target and the object.
            level.Mouse(2f, 0f);
            level.Frames(5);
            level.Mouse(0f, 0f);
            Assert.Equal(215f, hg.horizontalRotationTarget.eulerAngles.y, 2);
            Assert.Equal(215f, go.transform.eulerAngles.y, 2);
            Exit();
            Restored(go);
        }

        [Fact]
        public void HeadGrabberGrabCarriesTheOtherPlayerUntilReleased()
        {
            Open(true, "HeadGrabber");
            GameObject go = Possess("HeadGrabber");
            var hg = go.GetComponent<EnemyHeadGrabber>();
            Transform other = level.OtherAvatar.transform;
            level.Frames(30, KeyCode.W);
            // E grabs the other player, which is the one in reach after walking, and tells the
            // room through the head-target RPC.
            level.Frames(1, KeyCode.E);
            Assert.Same(level.OtherAvatar, hg.headTarget);
            Assert.True(hg.headTargetActive);
            Assert.Equal("GrabHead", State(hg));
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.method == "UpdateHeadTargetActiveRPC" && (bool)r.args[0]);
            level.Frames(20, KeyCode.D);
            // While grabbed, the other player is held exactly one unit in front of the grabber as
            // it strafes.
            Assert.True(Vector3.Distance(go.transform.position + go.transform.forward, other.position) < 0.01f);

            level.Frames(1, KeyCode.E);
            Assert.False(hg.headTargetActive);
            Assert.Equal("ReleaseHead", State(hg));
            Vector3 dropped = other.position;
            level.Frames(20, KeyCode.A);
            // Once released, the other player stays where it was dropped while the grabber walks
            // away.
            Assert.Equal(dropped, other.position);
        }

        [Fact]
        public void HeartHuggerStaysPutTeleportsToThePlayerLuresAndChomps()
        {
            Open("HeartHugger");
            GameObject go = Possess("HeartHugger");
            var hh = go.GetComponent<EnemyHeartHugger>();
            Vector3 at = go.transform.position;
            // A target is set before walking to show that possession clears it.
            hh.currentTarget = level.Avatar;
            level.Frames(30, KeyCode.W);
            // The heart hugger ignores W and stays exactly in place.
            Assert.Equal(at, go.transform.position);
            Assert.Null(hh.currentTarget);
            Assert.Equal(1f, hh.lookAtActiveTimer);

            level.Frames(1, KeyCode.E);
            Transform player = level.Player.transform;
            // E teleports it 2.5 units in front of the player and restarts AggroGrow with its
            // start flag set and timer at zero.
            Assert.True(player.position + player.forward * 2.5f == go.transform.position);
            Assert.Equal("AggroGrow", State(hh));
            Assert.True(hh.stateStart);
            Assert.Equal(0f, hh.stateTimer);
            // Three frames of Mouse0 reach Lure; one frame with no keys turns that into LureStop.
            level.Frames(3, KeyCode.Mouse0);
            Assert.Equal("Lure", State(hh));
            level.Frames(1);
            Assert.Equal("LureStop", State(hh));
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal("ChompGasp", State(hh));
            level.Frames(57);
            // A second Mouse1 during the gasp leaves it in ChompGasp, and Chomp follows two frames
            // later.
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal("ChompGasp", State(hh));
            level.Frames(2);
            Assert.Equal("Chomp", State(hh));

            level.Mouse(2f, 0f);
            level.Frames(5);
            level.Mouse(0f, 0f);
            level.Frames(1);
            // The same 35 degree turn as the head grabber, and the head then looks along the
            // camera's exact rotation.
            Assert.Equal(215f, go.transform.eulerAngles.y, 2);
            Assert.True(level.Camera.transform.rotation == hh.headLook.rotation);
            Exit();
            Assert.True(go.GetComponent<EnemyHealthBar>().enabled);
        }

        [Fact]
        public void HiddenWalksOnItsAgentGrabsCarriesAndReleases()
        {
            Open(true, "Hidden");
            GameObject go = Possess("Hidden");
            var hid = go.GetComponent<EnemyHidden>();
            Vector3 dir = Heading, at = go.transform.position;
            level.Frames(30, KeyCode.W);
            Moved(at, go.transform.position, dir, 1.75f);
            Assert.Equal("Roam", State(hid));
            // Unlike the tick and spinny, the Hidden keeps its nav agent enabled while walking.
            Assert.True(go.GetComponent<NavMeshAgent>().enabled);
            at = go.transform.position;
            level.Frames(30, KeyCode.W, KeyCode.LeftShift);
            // Sprinting covers 2.5 units in thirty frames against 1.75 for walking.
            Moved(at, go.transform.position, dir, 2.5f);

            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("PlayerPickup", State(hid));
            // Even in a multiplayer level the grab picks the local avatar and sends the target
            // RPC.
            Assert.Same(level.Avatar, hid.playerTarget);
            Assert.Contains(PhotonNetwork.SentRpcs, r => r.method == "UpdatePlayerTargetRPC");
            level.Frames(40, KeyCode.W);
            Assert.Equal("PlayerPickup", State(hid));
            // The pickup holds past 40 frames and turns into PlayerMove by the 62nd, which then
            // lasts without input until Space releases the player.
            level.Frames(22, KeyCode.W);
            Assert.Equal("PlayerMove", State(hid));
            level.Frames(5);
            Assert.Equal("PlayerMove", State(hid));
            level.Frames(1, KeyCode.Space);
            Assert.Equal("PlayerRelease", State(hid));
            // The release ignores W, still holds after 55 frames and ends in Idle within six more.
            level.Frames(55, KeyCode.W);
            Assert.Equal("PlayerRelease", State(hid));
            level.Frames(6);
            Assert.Equal("Idle", State(hid));

            // Mouse -2 for five frames turns the yaw the other way by 35, from 180 to 145.
            level.Mouse(-2f, 0f);
            level.Frames(5);
            level.Mouse(0f, 0f);
            Assert.Equal(145f, hid.rotationTarget.eulerAngles.y, 2);
            Assert.Equal(145f, go.transform.eulerAngles.y, 2);
            Exit();
            Restored(go, true);
        }

        [Fact]
        public void ShadowSlapHitsOnceAfterASecondAndFollowsAgainWhenTheCooldownEnds()
        {
            Open("Shadow");
            GameObject go = Possess("Shadow");
            var sh = go.GetComponent<EnemyShadow>();
            Vector3 dir = Heading, at = go.transform.position;
            level.Frames(30, KeyCode.W);
            Moved(at, go.transform.position, dir, 2f);
            Assert.Equal("Follow", State(sh));
            Assert.Same(level.Avatar, sh.playerTarget);
            level.Frames(1);
            Assert.Equal("CoolDown", State(sh));
            // Right after following, the shadow sits in CoolDown with its timer at 100.
            Assert.Equal(100f, sh.stateTimer);

            var crate = new GameObject("Crate");
            // A crate with health two units ahead of the shadow, plus a child collider, so a hit
            // that reached the crate through both colliders would show as more than one loss of
            // health.
            crate.transform.position = go.transform.position + go.transform.forward * 2f + Vector3.up * 0.5f;
            crate.AddComponent<BoxCollider>();
            var part = new GameObject("Crate part");
            part.transform.SetParent(crate.transform, false);
            part.AddComponent<BoxCollider>();
            crate.AddComponent<Rigidbody>();
            var health = crate.AddComponent<EnemyHealth>();
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("Slap", State(sh));
            Assert.True(sh.stateImpulse);
            level.Frames(1);
            Assert.Equal(1, sh.attacksPlayed);
            // The hit lands between the 59th and 62nd frame after the slap starts: health is still
            // 100 after 57 more frames and 50 four frames later.
            level.Frames(57);
            Assert.Equal(100, health.health);
            Vector3 before = crate.transform.position;
            level.Frames(4);
            Assert.Equal(50, health.health);
            // The hit pushes the crate more than a unit along the shadow's forward.
            Assert.True(Vector3.Dot(crate.transform.position - before, go.transform.forward) > 1f);

            int frames = 0;
            while (State(sh) == "Slap" && frames++ < 100) level.Frames(1);
            Assert.InRange(frames, 87, 90);
            Assert.Equal("Follow", State(sh));
            Assert.True(sh.stateImpulse);
            Assert.Equal(0f, sh.stateTimer);
            // Health stays at 50 through the rest of the slap, so the crate was hit once.
            Assert.Equal(50, health.health);
            level.Frames(1);
            Assert.Equal("CoolDown", State(sh));
            Exit();
            Assert.True(go.GetComponent<EnemyHealthBar>().enabled);
            Assert.True(go.GetComponent<NavMeshAgent>().enabled);
        }

        [Fact]
        public void SpinnyWalksChasesAndStartsTheRouletteOnTheNearestPlayer()
        {
            Open(true, "Spinny");
            GameObject go = Possess("Spinny");
            var sp = go.GetComponent<EnemySpinny>();
            Vector3 dir = Heading, at = go.transform.position;
            level.Frames(30, KeyCode.W);
            Moved(at, go.transform.position, dir, 2f);
            Assert.Equal("Roam", State(sp));
            // While roaming, both state timers are held at 100 and the local avatar is the target.
            Assert.Equal(100f, sp.stateTimer);
            Assert.Equal(100f, sp.maxStateTimer);
            Assert.Same(level.Avatar, sp.playerTarget);
            Assert.False(go.GetComponent<NavMeshAgent>().enabled);
            // Mouse1 switches to GoToPlayer, which walks 2.5 units in thirty frames against 2 for
            // Roam; a second Mouse1 and an empty frame return to Idle.
            level.Frames(1, KeyCode.Mouse1);
            at = go.transform.position;
            level.Frames(30, KeyCode.W);
            Moved(at, go.transform.position, dir, 2.5f);
            Assert.Equal("GoToPlayer", State(sp));
            level.Frames(1, KeyCode.Mouse1);
            level.Frames(1);
            Assert.Equal("Idle", State(sp));

            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("WaitForRoulette", State(sp));
            Assert.True(sp.stateImpulse);
            Assert.Equal(0f, sp.stateTimer);
            // The roulette draws 2 to 4 rotations, and its three RPCs go out in this exact order.
            Assert.InRange(sp.rouletteRotations, 2, 4);
            Assert.Equal(new[] { "UpdatePlayerTargetRPC", "GetAndSyncRandomRotationRPC", "UpdateStateRPC" },
                PhotonNetwork.SentRpcs.Select(r => r.method).TakeLast(3));
            Exit();
            Restored(go);
        }

        [Fact]
        public void SpinnysOwnUpdateRunsOnThroughTheRouletteAndTheCinematicOnly()
        {
            Open("Spinny");
            GameObject go = Possess("Spinny");
            var sp = go.GetComponent<EnemySpinny>();
            // Cleared by hand; three frames later it is still false, so nothing re-arms it while
            // the spinny idles.
            sp.stateImpulse = false;
            level.Frames(3);
            Assert.Equal("Idle", State(sp));
            Assert.False(sp.stateImpulse);

            level.Frames(1, KeyCode.Mouse0);
            Vector3 at = go.transform.position;
            // Once the roulette starts, W is ignored: after 100 frames it has reached RouletteEnd
            // without moving.
            level.Frames(100, KeyCode.W);
            Assert.Equal("RouletteEnd", State(sp));
            Assert.Equal(at, go.transform.position);
            // 85 frames later it is roaming again and W has moved it.
            level.Frames(85, KeyCode.W);
            Assert.Equal("Roam", State(sp));
            Assert.NotEqual(at, go.transform.position);

            // Cinematic is entered directly, and W is ignored again until it ends in Idle within
            // 35 frames.
            sp.UpdateState(EnemySpinny.State.Cinematic);
            at = go.transform.position;
            level.Frames(20, KeyCode.W);
            Assert.Equal("Cinematic", State(sp));
            Assert.InRange(sp.stateTimer, 0.3f, 0.35f);
            Assert.Equal(at, go.transform.position);
            level.Frames(15);
            Assert.Equal("Idle", State(sp));
            level.Frames(1, KeyCode.W);
            Assert.Equal("Roam", State(sp));
        }
    }
}
