// The snatcher's unit as SnatcherController expects it: the body (EnemyRigidbody + Rigidbody) on its own object
// beside the snatcher, carrying the centre, the mouth and the mesh; the snatcher's own object (its transform is the
// goal the body follows) keeps the agents and the jump; the visuals on a third object. Outside the unit, for its
// jobs: a ceiling slab 4 m above it (the ceiling jump) and a crate ahead on its right (the tongue's grab).
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Snatcher(GameObject go)
        {
            var snatcher = go.GetComponent<EnemySnatcher>();
            var enemy = go.GetComponent<Enemy>();
            var body = new GameObject(go.name + " Body") { layer = go.layer };
            body.transform.SetParent(go.transform.parent, false);
            var capsule = body.AddComponent<CapsuleCollider>();
            capsule.center = new Vector3(0f, 0.9f, 0f);
            capsule.height = 1.8f;
            capsule.radius = 0.4f;
            var er = body.AddComponent<EnemyRigidbody>();
            er.rb = body.AddComponent<Rigidbody>();
            er.rb.mass = 3f;
            er.followTarget = go.transform;
            enemy.CenterTransform.SetParent(body.transform, false);
            go.transform.Find("Mesh").SetParent(body.transform, false);
            snatcher.mouthTransform = new GameObject("Mouth").transform;
            snatcher.mouthTransform.SetParent(body.transform, false);
            snatcher.mouthTransform.localPosition = new Vector3(0f, 1.2f, 0.6f);
            enemy.Rigidbody = er;
            enemy.NavMeshAgent = go.AddComponent<EnemyNavMeshAgent>();
            enemy.Jump = go.AddComponent<EnemyJump>();
            var visuals = new GameObject(go.name + " Visuals");
            visuals.transform.SetParent(go.transform.parent, false);
            snatcher.snatcherVisuals = visuals.AddComponent<EnemySnatcherVisuals>();
            snatcher.snatcherVisuals.enemySnatcher = snatcher;
            var ceiling = new GameObject(go.name + " Ceiling");
            ceiling.transform.position = go.transform.position + Vector3.up * 4f;
            ceiling.AddComponent<BoxCollider>().size = new Vector3(10f, 0.2f, 10f);
            var crate = new GameObject(go.name + " Crate") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            crate.transform.position = go.transform.TransformPoint(new Vector3(2f, 0.25f, 2f));
            crate.AddComponent<BoxCollider>().size = Vector3.one * 0.5f;
            crate.AddComponent<Rigidbody>();
            crate.AddComponent<PhysGrabObject>();
        }
    }
}
