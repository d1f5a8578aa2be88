// The host's layout of the Oogly unit: the enemy object's own Rigidbody as its body, driven by its physics controller,
// a hurt collider on a child object (off until an attack), a teleport transform and its health.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Oogly(GameObject go)
        {
            var oogly = go.GetComponent<EnemyOogly>();
            oogly.rb = go.GetComponent<Rigidbody>();
            oogly.physicsController = go.AddComponent<EnemyOoglyPhysicsController>();
            oogly.physicsController.rb = oogly.rb;
            var hurt = Child(go, "Hurt Collider", new Vector3(0f, 1f, 0.5f));
            hurt.AddComponent<SphereCollider>().isTrigger = true;
            oogly.hurtCollider = hurt.AddComponent<HurtCollider>();
            hurt.SetActive(false);
            oogly.teleportTransform = Child(go, "Teleport", Vector3.zero).transform;
            go.GetComponent<Enemy>().Health = go.AddComponent<EnemyHealth>();
        }
    }
}
