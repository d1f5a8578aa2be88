// Stand-in for the game's EnemySlowMouthAnim, written from the plug-in's calls.
using UnityEngine;

public class EnemySlowMouthAnim : MonoBehaviour
{
    public string animState = "Idle";
}
