// Stand-in for the game's EnemySlowMouthAttached, written from the plug-in's calls.
using UnityEngine;

public class EnemySlowMouthAttached : MonoBehaviour
{
    public EnemySlowMouth enemySlowMouth;
    public Transform localParentTransform, otherTopJawTransform, otherBotJawTransform;
}
