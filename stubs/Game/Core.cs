// Stand-in for the game's shared classes (enemy parts, player parts, helpers), written from the plug-in's calls.
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.AI;

public partial class Enemy : MonoBehaviour
{
    public Transform CenterTransform;
    public bool MasterClient = true;
    public EnemyParent EnemyParent;
    public EnemyRigidbody Rigidbody;
    public EnemyNavMeshAgent NavMeshAgent;
    public EnemyJump Jump;
    public EnemyHealth Health;
}

public partial class EnemyParent : MonoBehaviour
{
    public float SpawnedTimer { get; set; } = 60f;
    public float spawnedTimerPause;
    public void SpawnedTimerPause(float _time) { spawnedTimerPause = _time; }
}

public partial class EnemyRigidbody : MonoBehaviour
{
    public Rigidbody rb;
    public bool gravity = true;
    public Transform followTarget;
    public float overrideFollowPositionTimer, overrideFollowPositionSpeed, overrideFollowRotationTimer, overrideFollowRotationSpeed;
    public int stuckResets, grabReleases;
    public void OverrideFollowPosition(float _time, float _speed) { overrideFollowPositionTimer = _time; overrideFollowPositionSpeed = _speed; }
    public void OverrideFollowRotation(float _time, float _speed) { overrideFollowRotationTimer = _time; overrideFollowRotationSpeed = _speed; }
    public void StuckReset() { stuckResets++; }
    public void GrabRelease() { grabReleases++; }
    // The body follows followTarget (the enemy's own transform) at the override speed; with gravity only across.
    private void FixedUpdate()
    {
        if (rb == null || rb.isKinematic || followTarget == null) return;
        float speed = overrideFollowPositionTimer > 0f ? overrideFollowPositionSpeed : 3f;
        overrideFollowPositionTimer -= Time.fixedDeltaTime;
        Vector3 v = Vector3.ClampMagnitude((followTarget.position - rb.position) / Time.fixedDeltaTime, speed);
        if (gravity) v.y = rb.velocity.y;
        rb.velocity = v;
    }
}

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    public float disableTimer;
    public void Disable(float _time) { disableTimer = _time; var a = GetComponent<NavMeshAgent>(); if (a != null) a.enabled = false; }
    public void Enable() { disableTimer = 0f; var a = GetComponent<NavMeshAgent>(); if (a != null) a.enabled = true; }
    public void Warp(Vector3 _position, bool _updatePath = false) { var a = GetComponent<NavMeshAgent>(); if (a != null) a.Warp(_position); else transform.position = _position; }
}

public partial class EnemyJump : MonoBehaviour
{
    public Vector3 stuckTriggerDirection;
    public void StuckTrigger(Vector3 _direction) { stuckTriggerDirection = _direction; transform.position += _direction.normalized; }
}

public partial class EnemyHealth : MonoBehaviour
{
    public int health = 100;
    public void Hurt(int _damage, Vector3 _hurtDirection) { health -= _damage; }
    public void Damage(float _damage) { health -= Mathf.RoundToInt(_damage); }
}

public partial class EnemyHealthBar : MonoBehaviour { }

public partial class HurtCollider : MonoBehaviour
{
    public bool hasCustomRaycastPosition;
}

public partial class PlayerAvatar : MonoBehaviour
{
    public static PlayerAvatar instance;
    public PlayerHealth playerHealth;
    public PlayerTumble tumble;
    public PhotonView photonView;
    public bool isDisabled;
    public bool isLocal;
    private void Awake() { if (instance == null) { instance = this; isLocal = true; } FindParts(); }
    private void Start() { FindParts(); }
    private void FindParts()
    {
        if (playerHealth == null) playerHealth = GetComponent<PlayerHealth>();
        if (tumble == null) tumble = GetComponentInChildren<PlayerTumble>();
        if (photonView == null) photonView = GetComponent<PhotonView>();
    }
}

public partial class PlayerHealth : MonoBehaviour
{
    public bool godMode;
    public int health = 100;
    public void Hurt(int _damage, bool _savingGrace, int _enemyIndex = -1) { if (!godMode) health -= _damage; }
    public void Damage(float _damage) { if (!godMode) health -= Mathf.RoundToInt(_damage); }
}

public partial class PlayerTumble : MonoBehaviour
{
    public Rigidbody rb;
    public bool isTumbling;
    public float tumbleOverrideTimer;
    public void TumbleRequest(bool _isTumbling, bool _playerInput) { isTumbling = _isTumbling; }
    public void TumbleOverrideTime(float _time) { tumbleOverrideTimer = _time; }
}

public partial class PlayerController : MonoBehaviour
{
    public static PlayerController instance;
    public bool DebugNoTumble;
    private void Awake() { instance = this; }
}

public partial class SpringQuaternion
{
    public float speed = 15f;
    public float damping = 0.5f;
    public Quaternion lastRotation = Quaternion.identity;
}

public partial class SemiFunc
{
    public static bool IsMultiplayer() => PhotonNetwork.InRoom;
    public static List<PlayerAvatar> PlayerGetList() => Object.FindObjectsOfType<PlayerAvatar>().ToList();
    public static LayerMask LayerMaskGetVisionObstruct() => LayerMask.GetMask("Default");
    public static void EnemyCartJump(Enemy _enemy) { if (_enemy != null) _enemy.transform.position += Vector3.up; }
    public static Quaternion SpringQuaternionGet(SpringQuaternion _attributes, Quaternion _targetRotation, float _deltaTime = -1f)
    {
        if (_deltaTime < 0f) _deltaTime = Time.deltaTime;
        _attributes.lastRotation = Quaternion.Slerp(_attributes.lastRotation, _targetRotation, Mathf.Clamp01(_attributes.speed * _deltaTime));
        return _attributes.lastRotation;
    }
}

public partial class GameDirector : MonoBehaviour
{
    public static GameDirector instance;
    public CameraShake CameraShake;
    public CameraShake CameraImpact;
    private void Awake() { instance = this; }
}

public partial class CameraShake : MonoBehaviour
{
    public float lastStrength;
    public void ShakeDistance(float _strength, float _distanceMin, float _distanceMax, Vector3 _position, float _time) { lastStrength = _strength; }
}

public partial class PhysGrabObject : MonoBehaviour
{
    public Rigidbody rb;
    public PhysGrabObjectImpactDetector impactDetector;
    public float massOriginal = 1f;
    public bool indestructible;
    private void Awake() { if (rb == null) rb = GetComponent<Rigidbody>(); if (impactDetector == null) impactDetector = GetComponent<PhysGrabObjectImpactDetector>(); }
    public void ResetMass() { if (rb != null) rb.mass = massOriginal; }
    public void ResetIndestructible() { indestructible = false; }
}

public partial class PhysGrabObjectImpactDetector : MonoBehaviour
{
    public float playerHurtMultiplier = 1f, playerHurtMultiplierTimer;
    public void PlayerHurtMultiplier(float _multiplier, float _time) { playerHurtMultiplier = _multiplier; playerHurtMultiplierTimer = _time; }
}

public partial class ValuableObject : MonoBehaviour { }

public partial class Sound { }
