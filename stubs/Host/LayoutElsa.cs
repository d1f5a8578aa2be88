// Elsa's unit as ElsaController expects it: `enemy` wired, with a Jump and a Health.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Elsa(GameObject go)
        {
            var enemy = go.GetComponent<Enemy>();
            go.GetComponent<EnemyElsa>().enemy = enemy;
            enemy.Jump = go.AddComponent<EnemyJump>();
            enemy.Health = go.AddComponent<EnemyHealth>();
        }
    }
}
