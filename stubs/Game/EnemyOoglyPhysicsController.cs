// Stand-in for the game's physics controller of EnemyOogly, written from the plug-in's calls.
using UnityEngine;

public class EnemyOoglyPhysicsController : MonoBehaviour
{
    public Rigidbody rb;
    public string dragOverrideName;
    public float dragOverride, dragOverrideTimer;

    private Rigidbody Body => rb != null ? rb : GetComponent<Rigidbody>();

    public void SetDragOverride(string _name, float _drag, float _time, float _priority) { dragOverrideName = _name; dragOverride = _drag; dragOverrideTimer = _time; }
    public void PhysMoveTowards(Vector3 _direction, float _force, float _time) { if (Body != null) Body.velocity += _direction * _force * Time.deltaTime; }
    public void PhysRotateTowards(Vector3 _direction, float _speed, float _damping, float _time)
    {
        if (Body == null || _direction.sqrMagnitude < 0.0001f) return;
        Body.transform.rotation = Quaternion.RotateTowards(Body.transform.rotation, Quaternion.LookRotation(_direction), _speed * Time.deltaTime);
    }
}
