// The Snatcher driven through the panel: walking and crawling, jumping and dropping, the tongue, holding and
// throwing, punching and kicking; then the rules they rest on (state remap, patches only for the possessed one,
// the ceiling crawl and drop, the missed tongue aimed at the crosshair).
using System.Linq;
using System.Reflection;
using Host;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RepoOmniPossession.Tests
{
    public class SnatcherTests : Driving
    {
        /// <summary>
        /// Set by Drive, or by hand in the first test, before any helper runs. Aim and the Heading
        /// checks read body, so it must be filled first.
        /// </summary>
        private EnemySnatcher s;
        private Rigidbody body;

        /// <summary>
        /// Opens a level with the Snatcher first and any extra enemies after it, then possesses the
        /// Snatcher and caches its script and rigidbody. One frame is run so the controller has
        /// taken over before the test presses keys.
        /// </summary>
        private GameObject Drive(bool multiplayer = false, params string[] more)
        {
            Open(multiplayer, new[] { "Snatcher" }.Concat(more).ToArray());
            GameObject go = Possess("Snatcher");
            s = go.GetComponent<EnemySnatcher>();
            body = s.enemy.Rigidbody.rb;
            level.Frames(1);
            return go;
        }

        /// <summary>
        /// Invokes an instance method by name, public or not, so tests can call the enemy's private
        /// methods. A missing name makes GetMethod return null and the call throw; an overloaded
        /// name throws an ambiguity error.
        /// </summary>
        private static object Call(object target, string method, params object[] args) =>
            target.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Invoke(target, args);

        // Turns the camera in one frame so that it looks at the point (flat).
        private void Aim(Vector3 at)
        {
            // The yaw change is the flat bearing from body to target, Atan2(x, z) in degrees,
            // minus CameraYaw, wrapped to -180..180 by DeltaAngle. Dividing by 3.5 means one frame
            // turns 3.5 degrees per mouse unit; a target due east while facing 0 needs 90 / 3.5 ≈
            // 25.7.
            Vector3 d = at - body.position;
            level.Mouse(Mathf.DeltaAngle(OmniPossessionManager.CameraYaw, Mathf.Atan2(d.x, d.z) * Mathf.Rad2Deg) / 3.5f, 0f);
            level.Frames(1);
            level.Mouse(0f, 0f);
        }

        /// <summary>
        /// Unlike the SlowMouth tests' Flat, this one does not normalise, so lengths survive for
        /// Near.
        /// </summary>
        private static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        [Fact]
        public void WalkSprintAndCrawlAlongTheCameraAndExitRestores()
        {
            Open("Snatcher");
            GameObject go = level.Enemies["Snatcher"];
            // Cleared first so the assert below proves possession sets the master flag.
            go.GetComponent<Enemy>().MasterClient = false;
            Possess("Snatcher");
            s = go.GetComponent<EnemySnatcher>();
            body = s.enemy.Rigidbody.rb;
            Assert.True(s.enemy.MasterClient);
            Assert.False(go.GetComponent<EnemyHealthBar>().enabled);
            Assert.False(body.isKinematic);
            var agent = go.GetComponent<NavMeshAgent>();
            level.Frames(1);
            // Heading is read after one settled frame so that start and fwd describe the pose the
            // first W frame moves from.
            Vector3 start = body.position, fwd = Heading;

            // The base goes 0.65 ahead of the body; the agent then moves it by the velocity the controller gave it.
            level.Frames(1, KeyCode.W);
            // With a 0.02 s frame the expected point is 0.65 + 3.8 × 0.02 = 0.726 units ahead.
            // Walk speed 3.8 goes both to the agent and to the rigidbody follow speed, and the
            // rotation target faces the heading.
            Near(start + fwd * (0.65f + 3.8f * Time.deltaTime), go.transform.position, 0.01f);
            Assert.Equal("Roam", State(s));
            Assert.Equal(3.8f, agent.speed, 2);
            Assert.Equal(3.8f, s.enemy.Rigidbody.overrideFollowPositionSpeed, 2);
            Near(fwd, F<Quaternion>(s, "rotationTarget") * Vector3.forward, 0.01f);
            // Thirty frames of W carry the body 1.6 to 2.1 along the heading. One frame after
            // release the state falls back to Wander, with the base again under the body.
            level.Frames(29, KeyCode.W);
            Assert.InRange(Vector3.Dot(body.position - start, fwd), 1.6f, 2.1f);
            level.Frames(1);
            Assert.Equal("Wander", State(s));
            Near(Flat(body.position), Flat(go.transform.position), 0.01f);

            // Sprint is reported through the CeilingLookAround state, with agent speed 14 or more
            // and the gallop hurt flag on. One frame without Shift turns the flag off.
            level.Frames(5, KeyCode.LeftShift, KeyCode.W);
            Assert.Equal("CeilingLookAround", State(s));
            Assert.True(agent.speed >= 14f);
            Assert.True(F<bool>(s, "gallopHurtActive"));
            level.Frames(1);
            Assert.False(F<bool>(s, "gallopHurtActive"));

            // LeftControl with A crawls to the camera's left, with the base leading the body by
            // 0.6 plus 1.8 per second. The crawl also sets the tongue crouch timer to at least
            // 0.25 and turns on the look-under override.
            Vector3 before = body.position, left = -Flat(level.Camera.transform.right).normalized;
            level.Frames(1, KeyCode.LeftControl, KeyCode.A);
            Near(before + left * (0.6f + 1.8f * Time.deltaTime), go.transform.position, 0.01f);
            Assert.Equal(1.8f, agent.speed, 2);
            Assert.True(F<float>(s, "tongueAttackCrouchTimer") >= 0.25f);
            Assert.True(F<bool>(s, "lookUnderRigidbodyOverride"));

            // Exit while still crawling must still restore the master flag, health bar and agent,
            // and put the base under the body within 0.1.
            level.Frames(10, KeyCode.LeftControl, KeyCode.A);
            Exit();
            Assert.False(s.enemy.MasterClient);
            Assert.True(go.GetComponent<EnemyHealthBar>().enabled);
            Assert.True(agent.enabled);
            Near(new Vector3(body.position.x, 0f, body.position.z), go.transform.position, 0.1f);
        }

        [Fact]
        public void SpaceJumpsAlongTheAimAndFClimbsToTheCeilingAndDrops()
        {
            Drive();
            Vector3 start = body.position, fwd = Heading;
            // Space starts a charged jump aimed 3.5 units along the heading, with an automatic
            // jumping delay.
            level.Frames(1, KeyCode.Space);
            Assert.Equal("JumpCharge", State(s));
            Near(start + fwd * 3.5f, F<Vector3>(s, "jumpTargetPosition"), 0.01f);
            Assert.True(s.enemy.Jump.jumpingDelay);
            Assert.Equal(EnemyJump.JumpingDelayType.Auto, s.enemy.Jump.jumpingDelayType);
            float top = 0f;
            // The peak height over 120 frames proves the body left the floor. It lands back in
            // Wander between 2.5 and 4 units along the heading.
            for (int i = 0; i < 120; i++) { level.Frames(1); top = Mathf.Max(top, body.position.y); }
            Assert.True(top > 0.5f, "the body left the floor");
            Assert.Equal("Wander", State(s));
            Assert.InRange(Vector3.Dot(body.position - start, fwd), 2.5f, 4f);

            // F starts a climb to a ceiling point at height 3.9. After 40 frames it hangs Attached
            // with the body at 1.9, while the state stays Wander.
            level.Frames(1, KeyCode.F);
            Assert.Equal("GoingUp", Level.Field(s, "ceilingState").ToString());
            Assert.Equal(3.9f, F<Vector3>(s, "ceilingPoint").y, 2);
            level.Frames(40);
            Assert.Equal("Attached", Level.Field(s, "ceilingState").ToString());
            Assert.Equal(1.9f, body.position.y, 2);
            Assert.Equal("Wander", State(s));

            // A second F drops it: ceiling state Fall and state CeilingFall. Sixty frames later it
            // is on the floor with no ceiling state, in Wander.
            level.Frames(1, KeyCode.F);
            Assert.Equal("Fall", Level.Field(s, "ceilingState").ToString());
            Assert.Equal("CeilingFall", State(s));
            level.Frames(60);
            Assert.Equal("None", Level.Field(s, "ceilingState").ToString());
            Assert.Equal("Wander", State(s));
            Assert.Equal(0f, body.position.y, 2);
        }

        [Fact]
        public void TongueGrabsThePlayerInTheCrosshairOrTheCrateAndQLetsGo()
        {
            Drive(true);
            PlayerAvatar other = level.OtherAvatar;
            // With the other avatar in the crosshair, one click starts the tongue tell on it with
            // Hold as the next state. Forty frames later the avatar is held at the mouth with
            // tongue command state 2.
            Aim(other.transform.position);
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("TongueAttackTell", State(s));
            Assert.Same(other, Level.Field(s, "playerTarget"));
            Assert.Equal(EnemySnatcher.State.Hold, Level.Field(s, "tongueAttackTellNextState"));
            level.Frames(40);
            Assert.Equal("Hold", State(s));
            Assert.Equal(2, F<int>(s, "tongueCommandState"));
            Near(s.mouthTransform.position, other.transform.position, 0.01f);
            // Q releases the avatar, clears the target and resets the command state to 0.
            level.Frames(1, KeyCode.Q);
            Assert.Equal("Wander", State(s));
            Assert.Null(Level.Field(s, "playerTarget"));
            Assert.Equal(0, F<int>(s, "tongueCommandState"));

            // Moving the avatar to (20,0,20) leaves the crate to aim at. A click on a physics
            // object charges a grab instead, and after 25 frames the crate is gripped one unit in
            // front of the mouth.
            other.transform.position = new Vector3(20f, 0f, 20f);
            var crate = GameObject.Find("Snatcher Crate").GetComponent<PhysGrabObject>();
            Aim(crate.transform.position);
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("TongueChargeGrab", State(s));
            Assert.Same(crate, Level.Field(s, "tonguePhysObjectTarget"));
            level.Frames(25);
            Assert.Equal("PhysObjGrip", State(s));
            Near(s.mouthTransform.position + s.mouthTransform.forward, crate.transform.position, 0.01f);
            level.Frames(1, KeyCode.Q);
            Assert.Equal("Wander", State(s));
            Assert.Null(Level.Field(s, "tonguePhysObjectTarget"));
        }

        [Fact]
        public void HoldingCarriesAndLeftClickThrowsAlongTheCamera()
        {
            Drive(true);
            PlayerAvatar other = level.OtherAvatar;
            Aim(other.transform.position);
            level.Frames(1, KeyCode.Mouse0);
            level.Frames(40);
            Assert.Equal("Hold", State(s));
            Vector3 held = other.transform.position;
            // Walking while holding must carry the avatar more than 0.5 units and keep it at the
            // mouth.
            level.Frames(20, KeyCode.W);
            Assert.True(Vector3.Distance(held, other.transform.position) > 0.5f);
            Near(s.mouthTransform.position, other.transform.position, 0.01f);
            // Right click while holding toggles a defensive shake. The empty frame between the two
            // presses makes the second one a fresh press, which returns to Hold.
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal("DefensiveShake", State(s));
            level.Frames(1);
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal("Hold", State(s));

            // Left click while holding throws. The impulse must be at least 25 and point along the
            // camera forward raised by tonguePhysObjectThrowUp, and the avatar's flat velocity
            // must follow the same way.
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("PlayerThrow", State(s));
            Vector3 throwDir = (level.Camera.transform.forward + Vector3.up * s.tonguePhysObjectThrowUp).normalized;
            // Waits up to 60 frames for the throw state to end before reading the recorded
            // impulse.
            for (int i = 0; i < 60 && State(s) == "PlayerThrow"; i++) level.Frames(1);
            Vector3 v = F<Vector3>(s, "playerReleaseImpulse");
            Assert.True(v.magnitude >= 25f);
            Assert.True(Vector3.Dot(v.normalized, throwDir) > 0.99f);
            Assert.True(Vector3.Dot(Flat(other.GetComponent<Rigidbody>().velocity).normalized, Flat(throwDir).normalized) > 0.99f);
            Assert.Equal("Wander", State(s));
            Assert.Null(Level.Field(s, "playerTarget"));

            other.transform.position = new Vector3(20f, 0f, 20f);
            var crate = GameObject.Find("Snatcher Crate").GetComponent<PhysGrabObject>();
            Aim(crate.transform.position);
            level.Frames(1, KeyCode.Mouse0);
            level.Frames(25);
            Assert.Equal("PhysObjGrip", State(s));
            // A left click on the gripped crate releases it along the camera. The loop waits up to
            // 60 frames for the crate to reach 5 units per second before its flat direction is
            // checked.
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("TonguePhysObjectRelease", State(s));
            Vector3 camera = level.Camera.transform.forward;
            for (int i = 0; i < 60 && crate.rb.velocity.magnitude < 5f; i++) level.Frames(1);
            Assert.True(Vector3.Dot(Flat(crate.rb.velocity).normalized, Flat(camera).normalized) > 0.99f);
            // Thirty more frames return the Snatcher to Wander with command state 0.
            level.Frames(30);
            Assert.Equal("Wander", State(s));
            Assert.Equal(0, F<int>(s, "tongueCommandState"));
        }

        [Fact]
        public void RightClickPunchesAheadAndEKicksOrEjectsTheRider()
        {
            GameObject go = Drive();
            Vector3 start = body.position, fwd = Heading;
            // Right click winds up a front punch with no player target. The base moves 3.5 units
            // ahead, and the punch direction is the heading. Twenty-five frames later the body has
            // lunged more than one unit.
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal("FrontPunchWindUp", State(s));
            Near(start + fwd * 3.5f, go.transform.position, 0.01f);
            Near(fwd, F<Vector3>(s, "frontPunchDirection"), 0.01f);
            Assert.Null(Level.Field(s, "playerTarget"));
            level.Frames(25);
            Assert.Equal("FrontPunchAttack", State(s));
            Assert.True(Vector3.Dot(body.position - start, fwd) > 1f, "the body lunges");
            level.Frames(40);
            Assert.Equal("Wander", State(s));

            // E winds up a back kick, and Shift with E forty frames later fires it. The body then
            // turns more than 10 degrees away from the aim.
            level.Frames(1, KeyCode.E);
            Assert.Equal("BackKickWindUp", State(s));
            level.Frames(40);
            level.Frames(1, KeyCode.LeftShift, KeyCode.E);
            Assert.Equal("BackKickAttack", State(s));
            level.Frames(15);
            Assert.True(Vector3.Angle(go.transform.forward, fwd) > 10f, "turns away from the aim");
            level.Frames(20);
            // R plays the idle breaker, which returns to Wander within 25 frames.
            level.Frames(1, KeyCode.R);
            Assert.Equal("IdleBreaker", State(s));
            level.Frames(25);
            Assert.Equal("Wander", State(s));

            // With a rider forced into the private mountingRider field, E ejects it: the field is
            // cleared and the kick goes straight to BackKickAttack.
            typeof(EnemySnatcher).GetField("mountingRider", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(s, level.Avatar);
            level.Frames(1, KeyCode.E);
            Assert.Null(Level.Field(s, "mountingRider"));
            Assert.Equal("BackKickAttack", State(s));
        }

        [Fact]
        public void NativeStateRequestsBecomeIdleOnlyOnThePossessedAndIdleLeadsBackToWander()
        {
            Drive(false, "Snatcher");
            var free = level.Enemies["Snatcher2"].GetComponent<EnemySnatcher>();
            // On the possessed Snatcher, native Roaming and AttackPlayerMissed requests become
            // Idle, while Chase passes. The free Snatcher keeps whatever it is asked for.
            Call(s, "UpdateState", EnemySnatcher.State.Roaming);
            Call(free, "UpdateState", EnemySnatcher.State.Chase);
            Assert.Equal("Idle", State(s));
            Assert.Equal("Chase", State(free));
            Call(s, "UpdateState", EnemySnatcher.State.Chase);
            Assert.Equal("Chase", State(s));
            Call(s, "UpdateState", EnemySnatcher.State.AttackPlayerMissed);
            Assert.Equal("Idle", State(s));
            // Idle turns into Wander after 25 frames, and W from there moves into Roam.
            level.Frames(25);
            Assert.Equal("Wander", State(s));
            level.Frames(1, KeyCode.W);
            Assert.Equal("Roam", State(s));
        }

        [Fact]
        public void MovementPatchesOverrideSpeedRotationAndJumpOnlyForThePossessed()
        {
            Drive(false, "Snatcher");
            var free = level.Enemies["Snatcher2"].GetComponent<EnemySnatcher>();
            level.Frames(10, KeyCode.W);
            // Walking writes 3.8 into the possessed visual's speed and first gait leg, marks it
            // moving and zeroes the side-step blend. The free one's visual speed stays 0.
            Assert.Equal(3.8f, F<float>(s.snatcherVisuals, "currentSpeed"));
            Assert.Equal(3.8f, s.snatcherVisuals.gaitLegs[0].speed);
            Assert.True(F<bool>(s.snatcherVisuals, "isMoving"));
            Assert.Equal(0f, F<float>(s.snatcherVisuals, "sideStepBlend"));
            Assert.Equal(0f, F<float>(free.snatcherVisuals, "currentSpeed"));
            level.Frames(3, KeyCode.LeftShift, KeyCode.W);
            // Sprint raises the visual speed to 14.5 and turns on FrustratedActive only on the
            // possessed Snatcher.
            Assert.Equal(14.5f, F<float>(s.snatcherVisuals, "currentSpeed"));
            Assert.True(s.FrustratedActive);
            Assert.False(free.FrustratedActive);

            // Both get the local avatar as target through reflection. RotationTrackPlayer then
            // turns the free Snatcher but leaves the possessed rotation target as it was.
            foreach (var e in new[] { s, free }) typeof(EnemySnatcher).GetField("playerTarget", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(e, level.Avatar);
            Quaternion own = F<Quaternion>(s, "rotationTarget"), others = F<Quaternion>(free, "rotationTarget");
            Call(s, "RotationTrackPlayer");
            Call(free, "RotationTrackPlayer");
            Assert.Equal(own, F<Quaternion>(s, "rotationTarget"));
            Assert.NotEqual(others, F<Quaternion>(free, "rotationTarget"));

            // A jump charged outside the controller's own call reaches JumpStart skipped: nothing launches.
            Call(s, "SetStateJumpCharge", body.position + Heading * 3.5f, 0.1f);
            Call(free, "JumpStart");
            Assert.Equal("JumpCharge", State(s));
            Assert.NotNull(F<Vector3?>(free, "jumpLaunch"));
            // The body stays on the floor for all 30 frames, and the charge ends back in Wander.
            for (int i = 0; i < 30; i++) { level.Frames(1); Assert.Equal(0f, body.position.y, 2); }
            string before = State(s);
            Assert.Equal("Wander", before);
            // OnVision sends the free Snatcher to Attack but leaves the possessed one's state
            // unchanged.
            Call(s, "OnVision");
            Call(free, "OnVision");
            Assert.Equal(before, State(s));
            Assert.Equal("Attack", State(free));
        }

        [Fact]
        public void CeilingCrawlMovesTheBodyAlongTheCameraAndOnlyTheDropKeyLetsGo()
        {
            Drive();
            level.Frames(1, KeyCode.F);
            level.Frames(40);
            Assert.Equal("Attached", Level.Field(s, "ceilingState").ToString());
            // Once hanging, D is read as a ceiling crawl: state Roam, with velocity and a ceiling
            // point 2 units toward camera right.
            Vector3 start = body.position, right = Flat(level.Camera.transform.right).normalized;
            level.Frames(1, KeyCode.D);
            Assert.Equal("Roam", State(s));
            Assert.True(Vector3.Dot(Flat(body.velocity), right) > 0f);
            Near(Flat(body.position) + right * 2f, Flat(F<Vector3>(s, "ceilingPoint")), 0.01f);
            level.Frames(29, KeyCode.D);
            // Thirty frames of D move the body more than a unit right at a steady height, with a
            // flat velocity of 5.5. Sprint raises it to 7.425, which is 1.35 × 5.5, under
            // CeilingLookAround.
            Assert.True(Vector3.Dot(body.position - start, right) > 1f);
            Assert.Equal(start.y, body.position.y, 2);
            Near(right * 5.5f, Flat(body.velocity));
            level.Frames(10, KeyCode.LeftShift, KeyCode.D);
            Assert.Equal("CeilingLookAround", State(s));
            Near(right * 7.425f, Flat(body.velocity));
            // Releasing the key returns to Wander. After 30 settling frames the body holds its
            // place within 0.001 for 10 more frames.
            level.Frames(1);
            Assert.Equal("Wander", State(s));
            level.Frames(30);
            Vector3 rest = body.position;
            level.Frames(10);
            Near(rest, body.position, 0.001f);

            // Calling CeilingDrop directly does not let go: 120 frames later it is still Attached
            // at the same height. Space then moves it to Fall, and it reaches the floor within 60
            // frames.
            Call(s, "CeilingDrop");
            level.Frames(120);
            Assert.Equal("Attached", Level.Field(s, "ceilingState").ToString());
            Assert.Equal(start.y, body.position.y, 2);
            level.Frames(1, KeyCode.Space);
            Assert.Equal("Fall", Level.Field(s, "ceilingState").ToString());
            level.Frames(60);
            Assert.Equal("None", Level.Field(s, "ceilingState").ToString());
            Assert.Equal(0f, body.position.y, 2);
        }

        [Fact]
        public void MissedTongueWhipsAtTheCrosshairAndDropsItsStandInTarget()
        {
            Drive();
            Vector3 player = level.Player.transform.position;
            // Aiming one unit to the world's left of the body makes the click run the tell with
            // the dummy tongue target, at an aim point more than 3 units from the player.
            Aim(body.position + Vector3.left);
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal("TongueAttackTell", State(s));
            Assert.True(SnatcherController.IsUsingDummyTongueTarget);
            Vector3 aim = SnatcherController.PossessedTongueAimPoint;
            Assert.True(Vector3.Distance(aim, player) > 3f);
            // Waits up to 30 frames for TongueAttack. One frame later the tongue point equals the
            // recorded aim point.
            for (int i = 0; i < 30 && State(s) != "TongueAttack"; i++) level.Frames(1);
            level.Frames(1);
            Assert.Equal(aim, F<Vector3>(s, "tonguePoint"));
            // The missed attack ends in Wander within 25 frames, with no player target and the
            // dummy target flag cleared. The player stays exactly where it started.
            level.Frames(25);
            Assert.Equal("Wander", State(s));
            Assert.Null(Level.Field(s, "playerTarget"));
            Assert.False(SnatcherController.IsUsingDummyTongueTarget);
            Assert.Equal(player, level.Player.transform.position);
        }
    }
}
