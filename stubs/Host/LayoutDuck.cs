// The duck's unit as DuckController expects it: the body (EnemyRigidbody + Rigidbody) on its own object beside
// the duck, carrying the centre, the mesh and the spring-driven parts; the duck's transform is the goal it follows.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Duck(GameObject go)
        {
            var duck = go.GetComponent<EnemyDuck>();
            var enemy = go.GetComponent<Enemy>();
            var body = new GameObject(go.name + " Rigidbody");
            body.transform.SetParent(go.transform.parent, false);
            var er = body.AddComponent<EnemyRigidbody>();
            er.rb = body.AddComponent<Rigidbody>();
            er.followTarget = go.transform;
            Transform Part(string name, Transform parent) { var t = new GameObject(name).transform; t.SetParent(parent, false); return t; }
            duck.followOffsetTransform = Part("Follow Offset", body.transform);
            enemy.CenterTransform.SetParent(duck.followOffsetTransform, false);
            go.transform.Find("Mesh").SetParent(duck.followOffsetTransform, false);
            duck.bodyTargetTransform = Part("Body Target", body.transform);
            duck.bodyTransform = Part("Body", duck.followOffsetTransform);
            duck.headLookAtTarget = Part("Head Target", body.transform);
            duck.headLookAtSource = Part("Head", duck.bodyTransform);
            duck.enemy = enemy;
            enemy.Rigidbody = er;
            enemy.NavMeshAgent = go.AddComponent<EnemyNavMeshAgent>();
            enemy.Jump = body.AddComponent<EnemyJump>();
            enemy.Health = go.AddComponent<EnemyHealth>();
        }
    }
}
