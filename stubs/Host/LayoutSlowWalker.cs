// The slow walker's unit as SlowWalkerController expects it: `enemy` wired, an Animator on the walker's object.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void SlowWalker(GameObject go)
        {
            var enemy = go.GetComponent<Enemy>();
            go.GetComponent<EnemySlowWalker>().enemy = enemy;
            go.AddComponent<Animator>();
            enemy.Health = go.AddComponent<EnemyHealth>();
        }
    }
}
