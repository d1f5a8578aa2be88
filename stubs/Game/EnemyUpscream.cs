// Stand-in for the game's EnemyUpscream, written from the plug-in's calls.
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyUpscream : MonoBehaviour
{
    public enum State { Idle, Roam, GoToPlayer, PlayerNotice, Attack, IdleBreak }
    public Transform headIdleTransform;
    public EnemyUpscreamAnim upscreamAnim;
    public State currentState;
    public bool stateImpulse;
    public bool attackImpulse;
    public float stateTimer;
    public PlayerAvatar targetPlayer;
    public int headLogicFrames, eyeLogicFrames, visions, investigates, grabs;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { if (currentState == State.Idle) UpdateState(State.Roam); HeadLogic(); EyeLogic(); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateState(State _state) { currentState = _state; stateImpulse = true; stateTimer = 0f; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void UpdateStateRPC(State _state) { currentState = _state; }
    public void HeadLogic() { headLogicFrames++; }
    public void EyeLogic() { eyeLogicFrames++; }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnVision() { visions++; if (currentState == State.Idle || currentState == State.Roam) UpdateState(State.PlayerNotice); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnInvestigate() { investigates++; if (currentState == State.Idle) UpdateState(State.Roam); }
    [MethodImpl(MethodImplOptions.NoInlining)] public void OnGrabbed() { grabs++; }
    public void TargetPlayerRPC(int _photonViewID) { var v = PhotonView.Find(_photonViewID); targetPlayer = v != null ? v.GetComponent<PlayerAvatar>() : null; }
    public void NoticeSetRPC(int _photonViewID) { if (upscreamAnim != null) upscreamAnim.NoticeSet(_photonViewID); }
}

public class EnemyUpscreamAnim : MonoBehaviour
{
    public int noticePlayerID = -1;
    public void NoticeSet(int _playerID) { noticePlayerID = _playerID; }
}
