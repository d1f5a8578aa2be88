// Stand-in for the game's EnemyOogly, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyOogly : MonoBehaviour
{
    public enum State { Spawn, Idle, Evil, Teleport, Wrestle, Despawn }
    public class PoseAnimator
    {
        public string currentPose = "idle";
        public void SetPoseByName(string _name, float _blend = 0.2f) { currentPose = _name; }
    }

    public State currentState = State.Idle;
    public Rigidbody rb;
    public EnemyOoglyPhysicsController physicsController;
    public Transform teleportTransform;
    public PoseAnimator handPose = new PoseAnimator(), tailPose = new PoseAnimator();
    public HurtCollider hurtCollider;
    public LayerMask environmentMask = LayerMask.GetMask("Default");
    public Sound audioSeePlayer = new Sound(), audioSeePlayerGlobal = new Sound(), audioStartCharge = new Sound(), audioGrabPlayer = new Sound(), audioDropPlayer = new Sound();

    private bool stateStart = true;
    private float stateTimer, stateTimerMax = 2f;
    private int findCeilingAttempts;
    private float spotlightOnTimer, hurtColliderTimer, tailScrollTimer, grabbedPlayerTrailScrollTimer;
    private float audioIdleLoopTimer, audioOoglyLoopTimer, audioFastFlightLoopTimer, audioWrestleLoopTimer, headLookDownTimer, headLookAtTargetTimer;
    private float evilEyesTimer, hooverHandsTimer, headSpringTimer, turnOffFresnelTimer, hitPlayerTimer;
    private PlayerAvatar grabbedPlayer, targetPlayer;

    private void Update()
    {
        float dt = Time.deltaTime;
        spotlightOnTimer -= dt; tailScrollTimer -= dt; grabbedPlayerTrailScrollTimer -= dt; headLookDownTimer -= dt; headLookAtTargetTimer -= dt;
        audioIdleLoopTimer -= dt; audioOoglyLoopTimer -= dt; audioFastFlightLoopTimer -= dt; audioWrestleLoopTimer -= dt;
        evilEyesTimer -= dt; hooverHandsTimer -= dt; headSpringTimer -= dt; turnOffFresnelTimer -= dt; hitPlayerTimer -= dt;
        if (hurtColliderTimer > 0f) hurtColliderTimer -= dt;
        else if (hurtCollider != null && hurtCollider.gameObject.activeSelf) hurtCollider.gameObject.SetActive(false);
        StateMachine();
    }

    private void FixedUpdate() { }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateMachine()
    {
        stateTimer += Time.deltaTime;
        if (currentState == State.Idle && stateTimer >= stateTimerMax) StateSet(State.Evil);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateSet(State _state) { StateSetRPC(_state); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void StateSetRPC(State _state, PhotonMessageInfo _info = default)
    {
        currentState = _state;
        stateStart = true;
        stateTimer = 0f;
    }

    private void StateStartResets() { stateTimer = 0f; findCeilingAttempts = 0; hurtColliderTimer = 0f; }
    private void SetTarget(PlayerAvatar _player) { targetPlayer = _player; }
    private void HooverHandsOverride(float _time, float _speed, float _amount) { hooverHandsTimer = _time; }
    private void HeadSpringOverride(float _damping, float _speed, float _time) { headSpringTimer = _time; }
    private void OverrideTurnOffFresnel(float _time) { turnOffFresnelTimer = _time; }
    public void OverrideEvilEyes(float _time) { evilEyesTimer = _time; }
    public void OnHitPlayer() { hitPlayerTimer = 0.2f; }
}
