// Stand-in for the game's EnemyTricycle, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyTricycle : MonoBehaviour
{
    public enum State { Idle, Roam, RoamAggro, AttackDive, BellRing, BellRing2, BellRing3 }
    public State currentState;
    public bool stateStart;
    public float stateTimer;
    public int bellsRung, divesStarted;
    private void Update()
    {
        if (stateStart)
        {
            stateStart = false;
            if (currentState == State.AttackDive) divesStarted++;
            if (currentState >= State.BellRing) bellsRung++;
        }
        stateTimer += Time.deltaTime;
    }
    [MethodImpl(MethodImplOptions.NoInlining)] public void SetStateRPC(State _state) { currentState = _state; stateStart = true; stateTimer = 0f; }
}
