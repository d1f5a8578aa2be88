// The host's layout of the Tumbler unit: the generic unit carries what its controller looks up; the Enemy's
// Health part is wired so that other enemies' attacks have something to hurt.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Tumbler(GameObject go) => go.GetComponent<Enemy>().Health = go.AddComponent<EnemyHealth>();
    }
}
