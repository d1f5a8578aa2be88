// Stand-in for the game's EnemyHeadController, written from the plug-in's calls (patch target only).
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public class EnemyHeadController : MonoBehaviour
{
    public int updates;
    [MethodImpl(MethodImplOptions.NoInlining)] private void Update() { updates++; }
}
