// Bang, Beamer, Floater, Bowtie, BirthdayBoy and Animal driven through the panel in the host.
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;
using Xunit;

namespace RepoOmniPossession.Tests
{
    /// <summary>
    /// Each test opens a level with the named enemy and possesses it through the panel. It then
    /// drives the enemy only with held keys and mouse deltas per frame, checking the enemy's own
    /// state fields, poses and animator values. Expected positions are measured along Heading, read
    /// before moving.
    /// </summary>
    public class BangBeamerFloaterBowtieBirthdayBoyAnimalTests : Driving
    {
        [Fact]
        public void BangWalksOntoAStepLightsTheFuseTalksAndTurnsWithTheCamera()
        {
            Open("Bang");
            var step = new GameObject("Step");
            // The box is centred 0.15 m up and is 0.3 m tall, so its top is at 0.3 m. The expected
            // end point is 3.5 m ahead and 0.3 m up, so Bang must finish standing on the step, not
            // passing through or under it.
            step.transform.position = new Vector3(0f, 0.15f, 3f);
            step.AddComponent<BoxCollider>().size = new Vector3(2f, 0.3f, 2f);
            var bang = Possess("Bang").GetComponent<EnemyBang>();
            Vector3 start = bang.transform.position, ahead = Heading;
            level.Frames(60, KeyCode.W);
            Near(start + ahead * 3.5f + Vector3.up * 0.3f, bang.transform.position);
            Assert.Equal(EnemyBang.State.Move, bang.currentState);
            // One frame of the left button takes Bang from Move into Fuse and sets fuseLerp to
            // exactly 0.1 at once.
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyBang.State.Fuse, bang.currentState);
            Assert.True(bang.fuseActive);
            Assert.Equal(0.1f, bang.fuseLerp);
            // The right button sets talkBreaker without leaving Fuse, and the next 10 frames of W
            // check that walking does not cancel the lit fuse either.
            level.Frames(1, KeyCode.Mouse1);
            Assert.True(bang.talkBreaker);
            level.Frames(10, KeyCode.W);
            Assert.Equal(EnemyBang.State.Fuse, bang.currentState);
            // A horizontal delta of 2 held for 10 frames must bring the body, its horizontal
            // rotation target, its rotation transform and the camera to the same yaw of 250
            // degrees, to two decimals, so none of them lags behind.
            level.Mouse(2f, 0f);
            level.Frames(10);
            Assert.Equal(250f, bang.transform.eulerAngles.y, 2);
            Assert.Equal(250f, bang.horizontalRotationTarget.eulerAngles.y, 2);
            Assert.Equal(250f, bang.rotationTransform.eulerAngles.y, 2);
            Assert.Equal(250f, level.Camera.transform.eulerAngles.y, 2);
        }

        [Fact]
        public void BangExplosionEndsThePossessionInTheSameFrame()
        {
            // E makes Bang explode once, and every check after it runs after that single frame. So
            // the explosion itself must end the possession: OmniPossess goes back to -1, the
            // camera returns to the player, and the rigidbody, agent and health bar are handed
            // back.
            Open(true, "Bang");
            GameObject go = Possess("Bang");
            level.Frames(1, KeyCode.E);
            Assert.Equal(1, go.GetComponent<EnemyBang>().explodeCount);
            Assert.False(OmniPossessionManager.IsPossessed);
            Assert.Equal(-1, PhotonNetwork.LocalPlayer.CustomProperties["OmniPossess"]);
            Assert.Same(level.Player.transform, level.Camera.transform.parent);
            Assert.False(go.GetComponent<Rigidbody>().isKinematic);
            Assert.True(go.GetComponent<NavMeshAgent>().enabled);
            Assert.True(go.GetComponent<EnemyHealthBar>().enabled);
        }

        [Fact]
        public void BeamerWalksTogglesFastMeleesAndChargesItsBeam()
        {
            Open("Beamer");
            var beamer = Possess("Beamer").GetComponent<EnemyBeamer>();
            Vector3 start = beamer.transform.position, ahead = Heading;
            // 30 frames of W carry the Beamer 1.75 m. After E sets moveFast, the same 30 frames
            // carry it 3.5 m, twice as far.
            level.Frames(30, KeyCode.W);
            Near(start + ahead * 1.75f, beamer.transform.position);
            Assert.Equal(EnemyBeamer.State.Roam, beamer.currentState);
            level.Frames(1, KeyCode.E);
            Assert.True(beamer.moveFast);
            start = beamer.transform.position;
            level.Frames(30, KeyCode.W);
            Near(start + ahead * 3.5f, beamer.transform.position);
            // The right button fires one melee, counted in meleeTriggers, and enters MeleeStart.
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal(1, beamer.meleeTriggers);
            Assert.Equal(EnemyBeamer.State.MeleeStart, beamer.currentState);
            // W stays held through the whole charge, yet the position taken after the first
            // charging frame must still hold 91 frames later, so charging pins the Beamer in
            // place. Counting that first frame, 88 held frames reach AttackStart and 92 reach
            // Attack.
            level.Frames(1, KeyCode.Mouse0, KeyCode.W);
            start = beamer.transform.position;
            level.Frames(87, KeyCode.Mouse0, KeyCode.W);
            Assert.Equal(EnemyBeamer.State.AttackStart, beamer.currentState);
            level.Frames(4, KeyCode.Mouse0, KeyCode.W);
            Assert.Equal(EnemyBeamer.State.Attack, beamer.currentState);
            Near(start, beamer.transform.position);
            // One frame with no keys drops the Beamer from Attack straight to Idle.
            level.Frames(1);
            Assert.Equal(EnemyBeamer.State.Idle, beamer.currentState);
        }

        [Fact]
        public void BeamerAimAndLaserKeepRunningWhileItsUpdateIsStopped()
        {
            Open("Beamer");
            var beamer = Possess("Beamer").GetComponent<EnemyBeamer>();
            // A downward delta held for 100 frames with the left button down must leave the aim
            // pivot and the laser ray at the same local pitch of 60 degrees. The laser must be on,
            // and laserDirection must match the camera's forward within 0.001, so the beam points
            // where the view points.
            level.Mouse(0f, -2f);
            level.Frames(100, KeyCode.Mouse0);
            Assert.Equal(60f, beamer.aimVerticalTransform.localEulerAngles.x, 2);
            Assert.Equal(60f, beamer.laserRayTransform.localEulerAngles.x, 2);
            Assert.True(beamer.laserActive);
            Near(level.Camera.transform.forward, beamer.laserDirection, 0.001f);
        }

        [Fact]
        public void FloaterHoversSneaksAndRunsItsAttackTimers()
        {
            Open("Floater");
            var floater = Possess("Floater").GetComponent<EnemyFloater>();
            // floatingFrames is read before moving so the later check can require exactly one more
            // per frame: 30 frames add 30.
            int floats = floater.floatingFrames;
            Vector3 start = floater.transform.position, ahead = Heading;
            level.Frames(30, KeyCode.W);
            // Only x and z of the start are kept: whatever height the Floater began at, after 30
            // frames of W it must hover at 0.3 m, 1.6 m ahead.
            Near(new Vector3(start.x, 0.3f, start.z) + ahead * 1.6f, floater.transform.position);
            Assert.Equal(EnemyFloater.State.Roam, floater.currentState);
            Assert.Equal(floats + 30, floater.floatingFrames);
            start = floater.transform.position;
            // Holding the right button with W switches to Sneak and cuts 30 frames of travel from
            // 1.6 m to 0.75 m.
            level.Frames(30, KeyCode.W, KeyCode.Mouse1);
            Near(start + ahead * 0.75f, floater.transform.position);
            Assert.Equal(EnemyFloater.State.Sneak, floater.currentState);
            // An empty frame releases both buttons before the left button is pressed alone;
            // pressing enters ChargeAttack, and releasing on the next frame enters DelayAttack.
            level.Frames(1);
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyFloater.State.ChargeAttack, floater.currentState);
            level.Frames(1);
            Assert.Equal(EnemyFloater.State.DelayAttack, floater.currentState);
            // The delay still holds 71 frames after the release, even with W down, and has given
            // way to Attack by 76.
            level.Frames(70, KeyCode.W);
            Assert.Equal(EnemyFloater.State.DelayAttack, floater.currentState);
            level.Frames(5);
            Assert.Equal(EnemyFloater.State.Attack, floater.currentState);
            // A charge pressed while the 2 s run is dropped when they end: its release starts no delay.
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyFloater.State.ChargeAttack, floater.currentState);
            // The 125 held frames outlast the run, and the release on the following frame must
            // keep Idle.
            level.Frames(125, KeyCode.Mouse0);
            Assert.Equal(EnemyFloater.State.Idle, floater.currentState);
            level.Frames(1);
            Assert.Equal(EnemyFloater.State.Idle, floater.currentState);
            // A fresh press and release from Idle then charges and delays as usual, so the dropped
            // charge leaves nothing behind.
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyFloater.State.ChargeAttack, floater.currentState);
            level.Frames(1);
            Assert.Equal(EnemyFloater.State.DelayAttack, floater.currentState);
            // The health bar is off while possessed. Exit, taken in the middle of DelayAttack,
            // must turn it back on, return physics to the rigidbody and agent, and bring the
            // Floater down from its 0.3 m hover to a height of 0, to three decimals.
            Assert.False(floater.GetComponent<EnemyHealthBar>().enabled);
            Exit();
            Assert.True(floater.GetComponent<EnemyHealthBar>().enabled);
            Assert.False(floater.GetComponent<Rigidbody>().isKinematic);
            Assert.True(floater.GetComponent<NavMeshAgent>().enabled);
            Assert.Equal(0f, floater.transform.position.y, 3);
        }

        [Fact]
        public void BowtieWalksLocksAndLeavesWithItsHurtCollider()
        {
            Open("Bowtie");
            var bowtie = Possess("Bowtie").GetComponent<EnemyBowtie>();
            // Possession must point the Bowtie's playerTarget at the local avatar.
            Assert.Same(level.Avatar, bowtie.playerTarget);
            Vector3 start = bowtie.transform.position, ahead = Heading;
            // With LeftShift held, 30 frames of W cover 2.25 m here, against 2.625 m for the
            // BirthdayBoy with the same keys.
            level.Frames(30, KeyCode.W, KeyCode.LeftShift);
            Near(start + ahead * 2.25f, bowtie.transform.position);
            Assert.Equal(EnemyBowtie.State.Move, bowtie.currentState);
            start = bowtie.transform.position;
            // With the left button, W and E held for 10 frames, the Bowtie enters LockAndLoad and
            // does not move. So while the left button is down, E does not start Leave.
            level.Frames(10, KeyCode.Mouse0, KeyCode.W, KeyCode.E);
            Assert.Equal(EnemyBowtie.State.LockAndLoad, bowtie.currentState);
            Near(start, bowtie.transform.position);
            level.Frames(1);
            Assert.Equal(EnemyBowtie.State.Idle, bowtie.currentState);
            // E from Idle starts Leave and enables hurtColliderLeave. Over the next 30 frames,
            // with no key held, the Bowtie travels 2.5 m along its own forward.
            level.Frames(1, KeyCode.E);
            Assert.Equal(EnemyBowtie.State.Leave, bowtie.currentState);
            Assert.True(bowtie.hurtColliderLeave.enabled);
            start = bowtie.transform.position;
            level.Frames(30);
            Near(start + bowtie.transform.forward * 2.5f, bowtie.transform.position);
            // A second E during Leave stops it in Idle and turns the collider off again.
            level.Frames(1, KeyCode.E);
            Assert.Equal(EnemyBowtie.State.Idle, bowtie.currentState);
            Assert.False(bowtie.hurtColliderLeave.enabled);
            // The empty frame keeps this E from directly following the last one. Exit comes right
            // after it, and whatever state that press reached, the collider must be off, the
            // rigidbody dynamic and the health bar back on.
            level.Frames(1);
            level.Frames(1, KeyCode.E);
            Exit();
            Assert.False(bowtie.hurtColliderLeave.enabled);
            Assert.False(bowtie.GetComponent<Rigidbody>().isKinematic);
            Assert.True(bowtie.GetComponent<EnemyHealthBar>().enabled);
        }

        [Fact]
        public void BirthdayBoyWalksAnnoysBlowsABalloonAndHides()
        {
            Open("BirthdayBoy");
            var boy = Possess("BirthdayBoy").GetComponent<EnemyBirthdayBoy>();
            Vector3 start = boy.transform.position, ahead = Heading;
            // Shift and W for 30 frames move it 2.625 m, and its state reads ActionTarget while
            // walking.
            level.Frames(30, KeyCode.W, KeyCode.LeftShift);
            Near(start + ahead * 2.625f, boy.transform.position);
            Assert.Equal(EnemyBirthdayBoy.State.ActionTarget, boy.currentState);
            // The left button enters Annoy for one frame, after which it falls to IdleAway without
            // input.
            level.Frames(1, KeyCode.Mouse0);
            Assert.Equal(EnemyBirthdayBoy.State.Annoy, boy.currentState);
            level.Frames(1);
            Assert.Equal(EnemyBirthdayBoy.State.IdleAway, boy.currentState);
            // The right button, even with W held, enters Den and blows exactly one balloon in that
            // frame.
            level.Frames(1, KeyCode.Mouse1, KeyCode.W);
            Assert.Equal(EnemyBirthdayBoy.State.Den, boy.currentState);
            Assert.Equal(1, boy.balloonsBlown);
            level.Frames(1);
            // After an empty frame, E moves it to HideScenery. A delta of -2 over 2 frames must
            // still turn it, to a yaw of 166 degrees, so turning keeps working while hiding.
            level.Frames(1, KeyCode.E);
            Assert.Equal(EnemyBirthdayBoy.State.HideScenery, boy.currentState);
            level.Mouse(-2f, 0f);
            level.Frames(2);
            Assert.Equal(166f, boy.transform.eulerAngles.y, 2);
        }

        [Fact]
        public void AnimalRoamsLeapsNoticesAndChargesAlongItsHeading()
        {
            Open("Animal");
            var animal = Possess("Animal").GetComponent<EnemyAnimal>();
            // The animator sits on enemyAnimalAnim, not on the enemy root, so its parameters are
            // read there.
            var anim = animal.enemyAnimalAnim.GetComponent<Animator>();
            Vector3 start = animal.transform.position, ahead = Heading;
            level.Frames(30, KeyCode.W);
            // 30 frames of W give 3 m and an animator Speed of exactly 6.
            Near(start + ahead * 3f, animal.transform.position);
            Assert.Equal(EnemyAnimal.State.Roam, animal.currentState);
            Assert.Equal(6f, anim.GetFloat("Speed"));
            // Space with W, then 55 more frames of W, leave the Animal in Leap.
            level.Frames(1, KeyCode.Space, KeyCode.W);
            level.Frames(55, KeyCode.W);
            Assert.Equal(EnemyAnimal.State.Leap, animal.currentState);
            // The right button enters PlayerNotice, and turning during it sets a yaw of 232.5
            // degrees. The delta of 3 is held for 5 frames, then zeroed so that later frames add
            // no turn.
            level.Frames(1, KeyCode.Mouse1);
            Assert.Equal(EnemyAnimal.State.PlayerNotice, animal.currentState);
            level.Mouse(3f, 0f);
            level.Frames(5);
            level.Mouse(0f, 0f);
            Assert.Equal(232.5f, animal.transform.eulerAngles.y, 2);
            start = animal.transform.position;
            // heading is the body's forward when the charge starts. S is held for the next 59
            // frames, yet the Animal must move 10.8 m along heading in the 60 frames, with the
            // animator's velocity also at 10.8, so the charge ignores the back key.
            Vector3 heading = animal.transform.forward;
            level.Frames(1, KeyCode.Mouse0);
            level.Frames(59, KeyCode.S);
            Assert.Equal(EnemyAnimal.State.WreakHavoc, animal.currentState);
            Assert.Equal(10.8f, anim.GetFloat("velocity"), 3);
            Near(start + heading * 10.8f, animal.transform.position);
            // 32.4 m is three times the 10.8 m of the first 60 frames. Within the 0.2 m tolerance,
            // the charge keeps that pace for about 180 of the 185 frames and then stops in Idle.
            level.Frames(125);
            Assert.Equal(EnemyAnimal.State.Idle, animal.currentState);
            Near(start + heading * 32.4f, animal.transform.position, 0.2f);
        }
    }
}
