// Tricycle, Tumbler, Upscream and ValuableThrower possessed from the panel and driven with the host's input.
using System.Linq;
using Host;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RepoOmniPossession.Tests
{
    /// <summary>
    /// Tests that possess the Tricycle, Tumbler, Upscream and ValuableThrower and drive them with
    /// keys and mouse, frame by frame. The distance checks assume 60 frames per second, so holding
    /// a key for 30 frames moves a body half its speed: at 3.5 that is 1.75 units along the
    /// heading.
    /// </summary>
    public class TricycleTumblerUpscreamValuableThrowerTests : Driving
    {
        // Something to hit: a collider with a health that takes Damage(float) and a free body.
        private static EnemyHealth Target(Vector3 at, float mass = 1f)
        {
            // The body holds two colliders, the root sphere and the child "Part". A strike that
            // counted each collider instead of each body would take health twice, and the exact
            // health checks below would catch that.
            var go = new GameObject("Target");
            go.transform.position = at;
            go.AddComponent<SphereCollider>().radius = 0.3f;
            var part = new GameObject("Part");
            part.transform.SetParent(go.transform, false);
            part.AddComponent<SphereCollider>().radius = 0.3f;
            var body = go.AddComponent<Rigidbody>();
            // Without gravity the target stays where it is placed until something strikes it, so
            // its velocity afterwards comes only from the hit.
            body.useGravity = false;
            body.mass = mass;
            return go.AddComponent<EnemyHealth>();
        }

        /// <summary>
        /// Compares the method name and each argument by its ToString text. An enum argument
        /// therefore matches by its name, as with "Idle", and an int such as 1 matches only an
        /// argument that also prints as "1".
        /// </summary>
        private static bool Sent(string method, params object[] args) =>
            PhotonNetwork.SentRpcs.Any(r => r.method == method && r.args.Select(a => a.ToString()).SequenceEqual(args.Select(a => a.ToString())));

        [Fact]
        public void TricycleRollsByItsAgentRingsDivesAndGivesTheAgentBack()
        {
            Open(true, "Tricycle");
            var tricycle = level.Enemies["Tricycle"].GetComponent<EnemyTricycle>();
            var agent = tricycle.GetComponent<NavMeshAgent>();
            Possess("Tricycle");
            Assert.False(tricycle.GetComponent<EnemyHealthBar>().enabled);
            Vector3 start = tricycle.transform.position, dir = Heading;
            level.Frames(30, KeyCode.W);
            // Expects 3.5 × 30/60 = 1.75 units along the heading after half a second of walking.
            Near(start + dir * 3.5f * 0.5f, tricycle.transform.position);
            Assert.Equal(EnemyTricycle.State.Roam, tricycle.currentState);
            Assert.True(Sent("SetStateRPC", 1));
            level.Frames(1, KeyCode.W, KeyCode.LeftShift);
            // A single frame with Shift held sets the agent's velocity to the sprint speed of 7
            // along the heading, and the state becomes RoamAggro.
            Near(dir * 7f, agent.velocity);
            Assert.Equal(EnemyTricycle.State.RoamAggro, tricycle.currentState);
            // With no key held for one frame, the agent stops dead and the state falls back to
            // Idle.
            level.Frames(1);
            Assert.Equal(Vector3.zero, agent.velocity);
            Assert.Equal(EnemyTricycle.State.Idle, tricycle.currentState);

            level.Frames(1, KeyCode.Mouse1);
            // The check relies on the order of the State enum, since any state from BellRing
            // onward counts as the ring having begun.
            Assert.True(tricycle.currentState >= EnemyTricycle.State.BellRing && tricycle.stateStart);
            level.Frames(1);
            Assert.Equal(1, tricycle.bellsRung);
            // After 90 more frames (1.5 s) the ring has finished and the state is back to Idle.
            level.Frames(90);
            Assert.Equal(EnemyTricycle.State.Idle, tricycle.currentState);

            // The dive: locked still for 2 s, striking once what is ahead of the body after 1 s.
            EnemyHealth target = Target(tricycle.transform.position + tricycle.transform.forward * 2.5f + Vector3.up, 1e5f);
            // The position is recorded so the test can show that holding W does not move the body
            // during the dive.
            Vector3 at = tricycle.transform.position;
            level.Frames(1, KeyCode.Mouse0, KeyCode.W);
            Assert.Equal(EnemyTricycle.State.AttackDive, tricycle.currentState);
            // After 59 frames the target is still at full health, because the strike only lands at
            // the 1 s mark.
            level.Frames(59, KeyCode.W);
            Assert.Equal(100, target.health);
            level.Frames(60, KeyCode.W);
            Assert.Equal(at, tricycle.transform.position);
            // A single hit costs 40 health, so 100 becomes 60, which also shows the strike was not
            // repeated over the second second.
            Assert.Equal(100 - 40, target.health);
            // The struck body must fly mostly along the Tricycle's facing, with a cosine above
            // 0.9.
            Assert.True(Vector3.Dot(target.GetComponent<Rigidbody>().velocity.normalized, tricycle.transform.forward) > 0.9f);
            Assert.True(Sent("SetStateRPC", 3));
            level.Frames(2, KeyCode.W);
            Assert.Equal(EnemyTricycle.State.Roam, tricycle.currentState);
            // While possessed the agent does not turn the body, and Exit restores that turning.
            Assert.False(agent.updateRotation);

            Exit();
            Assert.True(tricycle.GetComponent<EnemyHealthBar>().enabled);
            Assert.True(agent.enabled && agent.updateRotation);
        }

        [Fact]
        public void TumblerWalksTellsTumblesIntoWhatIsAheadAndTurnsWithTheCamera()
        {
            Open(true, "Tumbler");
            var tumbler = level.Enemies["Tumbler"].GetComponent<EnemyTumbler>();
            Possess("Tumbler");
            // Possession sends the Idle state over the network at once.
            Assert.True(Sent("UpdateStateRPC", EnemyTumbler.State.Idle));
            Vector3 start = tumbler.transform.position, dir = Heading;
            level.Frames(30, KeyCode.W);
            Near(start + dir * 3.5f * 0.5f, tumbler.transform.position);
            Assert.Equal(EnemyTumbler.State.Roam, tumbler.currentState);
            level.Frames(1, KeyCode.W, KeyCode.LeftShift);
            // Sprinting maps to MoveToPlayer for one frame, and releasing the keys returns the
            // body to Idle.
            Assert.Equal(EnemyTumbler.State.MoveToPlayer, tumbler.currentState);
            level.Frames(1);
            Assert.Equal(EnemyTumbler.State.Idle, tumbler.currentState);
            start = tumbler.transform.position;
            level.Frames(30, KeyCode.Mouse1, KeyCode.W);
            // Holding Mouse1 keeps the Tell state and slows walking to 2.5, which gives 1.25 units
            // in 30 frames.
            Near(start + dir * 2.5f * 0.5f, tumbler.transform.position);
            Assert.Equal(EnemyTumbler.State.Tell, tumbler.currentState);

            Vector3 fwd = tumbler.transform.forward;
            // A mass of 1 lets the impulse show up directly as velocity.
            EnemyHealth target = Target(tumbler.transform.position + fwd * 2.5f + Vector3.up);
            // Mouse0 pressed while Mouse1 is held starts the tumble on the same frame, sends the
            // RPC, resets the timer to 0 and strikes at once.
            level.Frames(1, KeyCode.Mouse1, KeyCode.Mouse0);
            Assert.Equal(EnemyTumbler.State.Tumble, tumbler.currentState);
            Assert.True(tumbler.stateImpulse);
            Assert.Equal(0f, tumbler.stateTimer);
            Assert.True(Sent("UpdateStateRPC", EnemyTumbler.State.Tumble));
            // The strike costs 35 health and throws a mass-1 body at 500 forward plus 200 upward.
            Assert.Equal(65, target.health);
            Near(fwd * 500f + Vector3.up * 200f, target.GetComponent<Rigidbody>().velocity);
            level.Frames(50, KeyCode.Mouse1);
            Assert.Equal(EnemyTumbler.State.Tumble, tumbler.currentState);
            // Fifty frames is about 0.83 s, so the tumble is still running.
            Assert.True(tumbler.stateTimer > 0.8f);
            level.Frames(15, KeyCode.Mouse1);
            // After 65 frames (about 1.08 s) the tumble ends, and since Mouse1 is still held the
            // state returns to Tell rather than Idle.
            Assert.Equal(EnemyTumbler.State.Tell, tumbler.currentState);

            level.Mouse(4f, 0f);
            level.Frames(1);
            // The body's yaw follows the camera yaw to two decimal places, and lookDirection
            // agrees with the actual rotation.
            Assert.Equal(OmniPossessionManager.CameraYaw, tumbler.transform.eulerAngles.y, 2);
            Assert.True(Quaternion.Angle(tumbler.transform.rotation, tumbler.lookDirection) < 0.1f);
            Exit();
            Assert.True(tumbler.GetComponent<EnemyHealthBar>().enabled);
            Assert.True(tumbler.GetComponent<NavMeshAgent>().updateRotation);
        }

        [Fact]
        public void UpscreamWalksJumpsStrikesThePlayerAheadNoticesAndLooksWithItsHead()
        {
            // A Tumbler is also spawned so there is an enemy bystander inside the strike.
            Open(true, "Upscream", "Tumbler");
            var upscream = level.Enemies["Upscream"].GetComponent<EnemyUpscream>();
            var enemy = upscream.GetComponent<Enemy>();
            // The head's local rotation is saved so the test can check that Exit restores it.
            Quaternion head = upscream.headIdleTransform.localRotation;
            Possess("Upscream");
            Assert.Equal(1f, enemy.EnemyParent.spawnedTimerPause);
            Assert.False(upscream.GetComponent<NavMeshAgent>().enabled);
            Vector3 start = upscream.transform.position, dir = Heading;
            level.Frames(30, KeyCode.W);
            // The Upscream walks faster, at 4.2, which gives 2.1 units over 30 frames.
            Near(start + dir * 4.2f * 0.5f, upscream.transform.position);
            Assert.Equal(EnemyUpscream.State.Roam, upscream.currentState);
            Assert.Equal(0.15f, enemy.Rigidbody.overrideFollowPositionTimer);
            level.Frames(1, KeyCode.W, KeyCode.LeftShift);
            Assert.Equal(EnemyUpscream.State.GoToPlayer, upscream.currentState);
            level.Frames(1, KeyCode.Space);
            // The jump direction is forward plus up, and with no other key held the state returns
            // to Idle.
            Near(upscream.transform.forward + Vector3.up, enemy.Jump.stuckTriggerDirection);
            Assert.Equal(EnemyUpscream.State.Idle, upscream.currentState);

            // The other player and the Tumbler stand ahead, inside the strike.
            Vector3 pos = upscream.transform.position;
            level.OtherAvatar.transform.position = new Vector3(pos.x, 0f, pos.z) + dir * 2f;
            var tumbler = level.Enemies["Tumbler"];
            // The Tumbler is placed 1.5 ahead and 0.8 to the right, since Cross(up, dir) points
            // right of dir. It is made non-kinematic so a hit can push it, but it is kept free of
            // gravity.
            tumbler.transform.root.position = new Vector3(pos.x, 0f, pos.z) + dir * 1.5f + Vector3.Cross(Vector3.up, dir) * 0.8f;
            tumbler.GetComponent<Rigidbody>().isKinematic = false;
            tumbler.GetComponent<Rigidbody>().useGravity = false;
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal(EnemyUpscream.State.PlayerNotice, upscream.currentState);
            // Mouse1 notices the player ahead, that is the other avatar, and sends its view ID.
            Assert.True(Sent("NoticeSetRPC", level.OtherAvatar.photonView.ViewID));
            Assert.Equal(level.OtherAvatar.photonView.ViewID, upscream.upscreamAnim.noticePlayerID);

            level.Frames(61);
            // Sixty-one frames later the notice is over and no target is kept.
            Assert.Equal(EnemyUpscream.State.Idle, upscream.currentState);
            Assert.Null(upscream.targetPlayer);

            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyUpscream.State.Attack, upscream.currentState);
            Assert.True(upscream.attackImpulse);
            // The attack picks the player ahead as its target, sends it over the network and sets
            // the animator's Attack flag.
            Assert.Same(level.OtherAvatar, upscream.targetPlayer);
            Assert.True(Sent("TargetPlayerRPC", level.OtherAvatar.photonView.ViewID));
            Assert.True(upscream.upscreamAnim.GetComponent<Animator>().GetBool("Attack"));
            level.Frames(10);
            var tumble = level.OtherAvatar.tumble;
            Assert.True(tumble.isTumbling);
            Assert.Equal(2f, tumble.tumbleOverrideTimer);
            // After 10 frames the player is tumbling with a 2 s override. It has been thrown 16
            // units/s along the heading tilted up by 0.75, and it has lost 20 health.
            Near((dir + Vector3.up * 0.75f).normalized * 16f, tumble.rb.velocity, 0.5f);
            Assert.Equal(80, level.OtherAvatar.playerHealth.health);
            // The Tumbler in range loses 30 health and is pushed forward faster than 5 units/s.
            Assert.Equal(70, tumbler.GetComponent<Enemy>().Health.health);
            Assert.True(Vector3.Dot(tumbler.GetComponent<Rigidbody>().velocity, dir) > 5f);

            level.Mouse(2f, 1f);
            level.Frames(1);
            Quaternion look = Quaternion.Euler(OmniPossessionManager.CameraPitch * 0.7f, OmniPossessionManager.CameraYaw, 0f);
            // The head's world rotation takes the camera yaw and 0.7 of its pitch.
            Assert.True(Quaternion.Angle(look, upscream.headIdleTransform.rotation) < 0.1f);
            Assert.Equal(180f + 7f, OmniPossessionManager.CameraYaw, 2);
            level.Mouse(0f, 0f);
            // Clearing the log means the Idle RPC checked after Exit can only have come from Exit
            // itself.
            PhotonNetwork.SentRpcs.Clear();
            Exit();
            Assert.Equal(head, upscream.headIdleTransform.localRotation);
            Assert.True(Sent("UpdateStateRPC", EnemyUpscream.State.Idle));
            Assert.Null(upscream.targetPlayer);
            Assert.True(upscream.GetComponent<EnemyHealthBar>().enabled);
            Assert.True(upscream.GetComponent<NavMeshAgent>().enabled);
            // Exit puts the body back on the ground after the jump.
            Assert.Equal(0f, upscream.transform.position.y, 2);
        }

        [Fact]
        public void ValuableThrowerWalksNoticesAndIsCalledBackFromItsOwnErrands()
        {
            Open(true, "ValuableThrower");
            var thrower = level.Enemies["ValuableThrower"].GetComponent<EnemyValuableThrower>();
            Possess("ValuableThrower");
            Assert.True(Sent("UpdateStateRPC", EnemyValuableThrower.State.Idle));
            Assert.False(thrower.GetComponent<EnemyHealthBar>().enabled);
            Vector3 start = thrower.transform.position, dir = Heading;
            level.Frames(20, KeyCode.W);
            // Twenty frames is a third of a second, so the expected distance is 3.5/3.
            Near(start + dir * 3.5f / 3f, thrower.transform.position);
            Assert.Equal(EnemyValuableThrower.State.Roam, thrower.currentState);
            start = thrower.transform.position;
            level.Frames(1, KeyCode.W, KeyCode.LeftShift);
            // Shift moves the body 6.5/60 in one frame, but unlike the other enemies the state
            // stays Roam.
            Near(start + dir * 6.5f / 60f, thrower.transform.position);
            Assert.Equal(EnemyValuableThrower.State.Roam, thrower.currentState);
            level.Frames(1);
            Assert.Equal(EnemyValuableThrower.State.Idle, thrower.currentState);

            level.Frames(1, KeyCode.E);
            Assert.Equal(EnemyValuableThrower.State.PlayerNotice, thrower.currentState);
            // E notices the local avatar itself, shown by its view ID, and counts one notice.
            Assert.True(Sent("NoticeRPC", level.Avatar.photonView.ViewID));
            Assert.Equal(1, thrower.notices);
            start = thrower.transform.position;
            level.Frames(50, KeyCode.W);
            // During the notice, holding W does not move the body.
            Assert.Equal(start, thrower.transform.position);
            level.Frames(15);
            // After 65 frames in all, the notice has ended.
            Assert.Equal(EnemyValuableThrower.State.Idle, thrower.currentState);

            // Its own AI sets out to fetch a valuable; the controller calls it back at once.
            thrower.currentState = EnemyValuableThrower.State.Leave;
            level.Frames(1);
            // Within one frame the controller undoes the Leave, putting the state back to Idle and
            // resetting the timer.
            Assert.Equal(EnemyValuableThrower.State.Idle, thrower.currentState);
            Assert.Equal(0f, thrower.stateTimer);

            Exit();
            Assert.True(thrower.GetComponent<EnemyHealthBar>().enabled);
            Assert.True(thrower.GetComponent<NavMeshAgent>().updateRotation);
        }

        [Fact]
        public void ValuableThrowerPicksUpTheNearestValuableAndThrowsItAlongTheView()
        {
            // This opening has no leading true and no second enemy, and the test uses the one
            // ValuableObject found in the scene.
            Open("ValuableThrower");
            var thrower = level.Enemies["ValuableThrower"].GetComponent<EnemyValuableThrower>();
            var valuable = Object.FindObjectOfType<ValuableObject>().GetComponent<PhysGrabObject>();
            Possess("ValuableThrower");
            level.Frames(1, KeyCode.Mouse0);
            // Mouse0 before any pickup throws nothing, so the valuable stays still.
            Assert.Equal(Vector3.zero, valuable.rb.velocity);
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal(EnemyValuableThrower.State.PickUpTarget, thrower.currentState);
            Assert.Same(valuable, thrower.valuableTarget);
            // The player target is the possessing avatar.
            Assert.Same(level.Avatar, thrower.playerTarget);
            Vector3 held = thrower.transform.position;
            level.Frames(10, KeyCode.W);
            // During the pickup W is ignored and the agent is switched off.
            Assert.Equal(held, thrower.transform.position);
            Assert.False(thrower.GetComponent<NavMeshAgent>().enabled);
            level.Frames(30);
            Assert.Equal(EnemyValuableThrower.State.TargetPlayer, thrower.currentState);
            // After 40 frames the valuable is held, and the timer is pinned at 100.
            Assert.Equal(100f, thrower.stateTimer);
            level.Frames(10, KeyCode.W);
            Assert.Equal(EnemyValuableThrower.State.TargetPlayer, thrower.currentState);
            // While holding the valuable the body can walk again.
            Assert.True(Vector3.Distance(held, thrower.transform.position) > 0.5f);
            held = thrower.transform.position;

            // The mass is raised to 7 so the test can see that the throw sets it to 2.
            valuable.rb.mass = 7f;
            // The throw follows the camera's forward direction tilted 0.15 upward.
            Vector3 dir = (level.Camera.transform.forward + Vector3.up * 0.15f).normalized;
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyValuableThrower.State.Throw, thrower.currentState);
            Assert.Null(thrower.valuableTarget);
            Assert.Equal(2f, valuable.rb.mass);
            // The valuable leaves at 25 units/s along that direction, and its player-hurt
            // multiplier is 5.
            Near(dir * 25f, valuable.rb.velocity, 0.3f);
            Assert.Equal(5f, valuable.impactDetector.playerHurtMultiplier);
            level.Frames(20, KeyCode.W);
            // During the throw the body stays put even though W is held.
            Assert.Equal(held, thrower.transform.position);
            Assert.True(Vector3.Dot(valuable.transform.position - held, Heading) > 5f);
            level.Frames(60);
            Assert.Equal(EnemyValuableThrower.State.Idle, thrower.currentState);
            // Sixty frames later the state is Idle again and the agent is back on.
            Assert.True(thrower.GetComponent<NavMeshAgent>().enabled);
        }

        [Fact]
        public void UpscreamsOwnAiStopsWhileItsHeadAndEyesGoOn()
        {
            Open("Upscream");
            var upscream = level.Enemies["Upscream"].GetComponent<EnemyUpscream>();
            Possess("Upscream");
            int head = upscream.headLogicFrames, eyes = upscream.eyeLogicFrames;
            level.Frames(5);
            Assert.Equal(EnemyUpscream.State.Idle, upscream.currentState);
            // Head and eye logic each run exactly once per frame while the body is possessed.
            Assert.Equal(head + 5, upscream.headLogicFrames);
            Assert.Equal(eyes + 5, upscream.eyeLogicFrames);
            upscream.OnVision();
            upscream.OnInvestigate();
            upscream.OnGrabbed();
            upscream.UpdateState(EnemyUpscream.State.GoToPlayer);
            // The state change is attempted both directly and as an RPC to all.
            upscream.GetComponent<PhotonView>().RPC("UpdateStateRPC", RpcTarget.All, EnemyUpscream.State.Attack);
            // While possessed, the vision, investigate and grab callbacks count nothing, and every
            // state change is refused.
            Assert.Equal(0, upscream.visions + upscream.investigates + upscream.grabs);
            Assert.Equal(EnemyUpscream.State.Idle, upscream.currentState);
            Exit();
            upscream.OnVision();
            upscream.OnGrabbed();
            Assert.Equal(2, upscream.visions + upscream.grabs);
            // After Exit the callbacks count again, and vision moves the state to PlayerNotice.
            Assert.Equal(EnemyUpscream.State.PlayerNotice, upscream.currentState);
        }

        [Fact]
        public void NativeStateRpcsReachOnlyTheEnemiesNotPossessed()
        {
            foreach (string name in new[] { "Tricycle", "Tumbler", "ValuableThrower" })
            {
                // On the first pass there is no level yet, so nothing is disposed. On later passes
                // the previous level is disposed before the next one opens.
                level?.Dispose();
                Open(name, name);
                Possess(name);
                // Each level has two enemies of the same kind, and only the one under the plain
                // name is possessed. The pair records whether the RPC should change each one's
                // state.
                foreach (var (key, changed) in new[] { (name, false), (name + "2", true) })
                {
                    Component enemy = level.EnemyComponent(level.Enemies[key]);
                    string before = State(enemy);
                    // The Tricycle's state RPC has a different name from the others', and the
                    // argument is an int 1.
                    enemy.GetComponent<PhotonView>().RPC(name == "Tricycle" ? "SetStateRPC" : "UpdateStateRPC", RpcTarget.All, 1);
                    Assert.Equal(changed, before != State(enemy));
                }
            }
        }
    }
}
