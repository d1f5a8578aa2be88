// The host's layout of the SlowMouth unit: its physics body (EnemyRigidbody, Rigidbody, PhysGrabObject) on its own object
// beside the enemy object, not under it; the follow target, mouth, animation object and spit under the enemy object.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void SlowMouth(GameObject go)
        {
            var mouth = go.GetComponent<EnemySlowMouth>();
            var enemy = go.GetComponent<Enemy>();
            var body = new GameObject(go.name + " Body") { layer = go.layer };
            body.transform.SetParent(go.transform.parent, false);
            body.transform.position = go.transform.position + Vector3.up;
            var rb = body.AddComponent<Rigidbody>();
            rb.isKinematic = true;
            rb.useGravity = false;
            enemy.Rigidbody = mouth.enemyRigidbody = body.AddComponent<EnemyRigidbody>();
            mouth.enemyRigidbody.rb = rb;
            mouth.enemyRigidbody.gravity = false;
            mouth.physGrabObject = body.AddComponent<PhysGrabObject>();
            mouth.followTarget = mouth.enemyRigidbody.followTarget = Child(go, "Follow Target", Vector3.up).transform;
            mouth.mouthTransform = Child(go, "Mouth", new Vector3(0f, 1f, 0.3f)).transform;
            mouth.centerTransform = enemy.CenterTransform;
            mouth.enemySlowMouthAnim = Child(go, "Anim", Vector3.zero).AddComponent<EnemySlowMouthAnim>();
            mouth.enemySlowMouthAnim.gameObject.AddComponent<MeshRenderer>();
            mouth.semiPuke = Child(go, "Puke", Vector3.zero).AddComponent<SemiPuke>();
            mouth.enemyCollider = go.GetComponent<Collider>();
            enemy.NavMeshAgent = go.AddComponent<EnemyNavMeshAgent>();
            enemy.Health = go.AddComponent<EnemyHealth>();
        }

        private static GameObject Child(GameObject parent, string name, Vector3 at)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent.transform, false);
            go.transform.localPosition = at;
            return go;
        }
    }
}
