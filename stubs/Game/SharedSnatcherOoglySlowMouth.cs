// Stand-in for the game's shared classes (Enemy, EnemyParent, EnemyRigidbody, EnemyNavMeshAgent, EnemyJump, EnemyHealth, EnemyHealthBar, PlayerAvatar and its parts, SemiFunc, PhysGrabObject, SpringQuaternion, Sound, HurtCollider), the parts the Snatcher, Oogly and SlowMouth controllers use, written from the plug-in's calls.
using System.Collections.Generic;
using Photon.Pun;
using UnityEngine;

public partial class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public bool MasterClient;
    public EnemyParent EnemyParent;
    public EnemyHealth Health;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyJump Jump;
}

public partial class EnemyParent : MonoBehaviour
{
    public float SpawnedTimer { get; set; } = 60f;
    public float spawnedTimerPauseTimer;
    public void SpawnedTimerPause(float _time) { spawnedTimerPauseTimer = _time; }
}

public partial class EnemyRigidbody : MonoBehaviour
{
    public UnityEngine.Rigidbody rb;
    public float overrideFollowPositionTimer, overrideFollowPositionSpeed, overrideFollowPositionLerp, stuckTimer;
    public void OverrideFollowPosition(float _time, float _speed, float _lerp = -1f) { overrideFollowPositionTimer = _time; overrideFollowPositionSpeed = _speed; overrideFollowPositionLerp = _lerp; }
    public void StuckReset() { stuckTimer = 0f; }
}

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 3.5f;
    public float disableTimer, stopTimer;
    private UnityEngine.AI.NavMeshAgent Agent => GetComponent<UnityEngine.AI.NavMeshAgent>();
    public void ResetPath() { if (Agent != null) Agent.ResetPath(); }
    public void Disable(float _time) { disableTimer = _time; if (Agent != null) Agent.enabled = false; }
    public void Enable() { disableTimer = 0f; if (Agent != null) Agent.enabled = true; }
    public void Stop(float _time) { stopTimer = _time; if (Agent != null) Agent.velocity = Vector3.zero; }
    public void Warp(Vector3 _point, bool _slow = false) { if (Agent != null) Agent.Warp(_point); else transform.position = _point; }
    public void SetDestination(Vector3 _destination) { if (Agent != null) Agent.SetDestination(_destination); }
    public void OverrideAgent(float _speed, float _acceleration, float _time) { if (Agent != null) { Agent.speed = _speed; Agent.acceleration = _acceleration; } }
}

public partial class EnemyJump : MonoBehaviour
{
    public enum JumpingDelayType { None, Gap, Auto }
    public float gapJumpForceUp = 14f, gapJumpForceForward = 20f, gapJumpDelay = 0.35f, jumpCooldown, stuckJumpTimer, stuckDisableTimer;
    public bool jumpingDelay, snatcherPendingJump;
    public JumpingDelayType jumpingDelayType;
    public void SnatcherPendingJumpReset() { snatcherPendingJump = false; }
    public void JumpingDelaySet(bool _delay, JumpingDelayType _type) { jumpingDelay = _delay; jumpingDelayType = _type; }
    public void StuckDisable(float _time) { stuckDisableTimer = _time; }
    public void StuckReset() { stuckJumpTimer = 0f; }
}

public partial class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public void Hurt(int _damage, Vector3 _hurtDirection) { health -= _damage; }
}

public partial class EnemyHealthBar : MonoBehaviour { }

public partial class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public PhotonView photonView;
    public bool isDisabled, isLocal, deadSet;
    public float fallDamageResetTimer;
    private void Awake() { if (photonView == null) photonView = GetComponent<PhotonView>(); }
    public void FallDamageResetSet(float _time) { fallDamageResetTimer = _time; }
}

public partial class PlayerHealth : MonoBehaviour
{
    public int health = 100;
    public bool godMode;
    public void Hurt(int _damage, bool _savingGrace, int _enemyIndex = -1) { if (!godMode) health -= _damage; }
}

public partial class PlayerTumble : MonoBehaviour
{
    public UnityEngine.Rigidbody rb;
    public bool isTumbling;
    public float tumbleOverrideTimer;
    public void TumbleSet(bool _isTumbling, bool _playerInput) { isTumbling = _isTumbling; }
    public void TumbleRequest(bool _isTumbling, bool _playerInput) { isTumbling = _isTumbling; }
    public void TumbleOverrideTime(float _time) { tumbleOverrideTimer = _time; }
}

public partial class PlayerVisionTarget : MonoBehaviour
{
    public Transform VisionTransform;
}

public partial class PlayerAvatarVisuals : MonoBehaviour
{
    public Transform attachPointJawTop;
}

public partial class SemiFunc
{
    private static readonly Dictionary<Object, float> perSecondNext = new Dictionary<Object, float>();
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static List<PlayerAvatar> PlayerGetList() => new List<PlayerAvatar>(Object.FindObjectsOfType<PlayerAvatar>());
    public static Transform PlayerGetFaceEyeTransform(PlayerAvatar _player) => _player != null && _player.PlayerVisionTarget != null ? _player.PlayerVisionTarget.VisionTransform : null;
    public static bool PerSecond(float _rate, Object _owner)
    {
        perSecondNext.TryGetValue(_owner, out float next);
        if (Time.time < next) return false;
        perSecondNext[_owner] = Time.time + 1f / _rate;
        return true;
    }
}

public partial class PhysGrabObject : MonoBehaviour
{
    public UnityEngine.Rigidbody rb;
    public Vector3 centerPoint;
    public float overrideZeroGravityTimer;
    public void OverrideZeroGravity(float _time) { overrideZeroGravityTimer = _time; }
    public void Teleport(Vector3 _position, Quaternion _rotation) { transform.position = _position; transform.rotation = _rotation; if (rb != null) { rb.position = _position; rb.rotation = _rotation; } }
}

public partial class SpringQuaternion
{
    public Quaternion lastRotation = Quaternion.identity;
    public Vector3 springVelocity;
}

public partial class Sound
{
    public void Play(Vector3 _position) { }
    public void Play(Transform _transform) { }
}

public partial class HurtCollider : MonoBehaviour { }
