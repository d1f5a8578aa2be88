// Host layout of the Floater unit: its public `enemy` field wired to the Enemy beside it.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Floater(GameObject go) => go.GetComponent<EnemyFloater>().enemy = go.GetComponent<Enemy>();
    }
}
