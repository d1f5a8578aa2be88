// Stand-in for the game's EnemySlowMouthAttaching, written from the plug-in's calls.
using UnityEngine;

public class EnemySlowMouthAttaching : MonoBehaviour
{
    public EnemySlowMouth enemySlowMouth;
    public bool finished, attached;
    public void FinishAttack(bool _attached) { finished = true; attached = _attached; }
}
