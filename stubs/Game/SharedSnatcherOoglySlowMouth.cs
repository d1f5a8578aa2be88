// Stand-in for the game's shared classes (Enemy parts, PlayerAvatar and its parts, SemiFunc, PhysGrabObject, SpringQuaternion, Sound, HurtCollider): the members only the Snatcher, Oogly and SlowMouth controllers use, written from the plug-in's calls. The members more callers share are in Core.cs.
using System.Collections.Generic;
using UnityEngine;

public partial class EnemyNavMeshAgent : MonoBehaviour
{
    public float DefaultSpeed = 3.5f;
    public float stopTimer;
    private UnityEngine.AI.NavMeshAgent Agent => GetComponent<UnityEngine.AI.NavMeshAgent>();
    public void ResetPath() { if (Agent != null) Agent.ResetPath(); }
    public void Stop(float _time) { stopTimer = _time; if (Agent != null) Agent.velocity = Vector3.zero; }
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

public partial class PlayerAvatar : MonoBehaviour
{
    public PlayerVisionTarget PlayerVisionTarget;
    public PlayerAvatarVisuals playerAvatarVisuals;
    public bool deadSet;
    public float fallDamageResetTimer;
    public void FallDamageResetSet(float _time) { fallDamageResetTimer = _time; }
}

public partial class PlayerTumble : MonoBehaviour
{
    public void TumbleSet(bool _isTumbling, bool _playerInput) { isTumbling = _isTumbling; }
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
    public Vector3 centerPoint;
    public float overrideZeroGravityTimer;
    public void OverrideZeroGravity(float _time) { overrideZeroGravityTimer = _time; }
    public void Teleport(Vector3 _position, Quaternion _rotation) { transform.position = _position; transform.rotation = _rotation; if (rb != null) { rb.position = _position; rb.rotation = _rotation; } }
    private void Update() { centerPoint = transform.position; }
}

public partial class SpringQuaternion
{
    public Vector3 springVelocity;
}

public partial class Sound
{
    public void Play(Vector3 _position) { }
    public void Play(Transform _transform) { }
}
