// Stand-in for the game's EnemyValuableThrower, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyValuableThrower : MonoBehaviour
{
    public enum State { Idle, Roam, PlayerNotice, GetValuable, GoToTarget, PickUpTarget, TargetPlayer, Throw, Leave }
    public State currentState;
    public bool stateImpulse;
    public float stateTimer;
    public PhysGrabObject valuableTarget;
    public PlayerAvatar playerTarget;
    public int notices;
    private void Update()
    {
        stateTimer += Time.deltaTime;
        if (currentState == State.Idle && stateTimer > 3f) { currentState = State.GetValuable; stateTimer = 0f; }
        if (currentState == State.PickUpTarget && valuableTarget != null && stateTimer > 0.5f)
        {
            var agent = GetComponent<UnityEngine.AI.NavMeshAgent>();
            if (agent != null) agent.enabled = false;
            currentState = State.TargetPlayer;
            stateImpulse = true;
        }
        if (currentState == State.TargetPlayer && valuableTarget != null)
        {
            valuableTarget.transform.position = transform.position + Vector3.up * 2f;
            valuableTarget.rb.velocity = Vector3.zero;
        }
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void NoticeRPC(int _playerID) { notices++; }
}
