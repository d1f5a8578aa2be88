// The hunter's unit as HunterController expects it: an Animator on it, the aim chain (vertical aim → gun aim), an
// inactive hurt collider, and a body (EnemyRigidbody) beside it that follows its transform.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Hunter(GameObject go)
        {
            var hunter = go.GetComponent<EnemyHunter>();
            var enemy = go.GetComponent<Enemy>();
            go.AddComponent<Animator>();
            Transform Part(string name, Transform parent, Vector3 at) { var t = new GameObject(name).transform; t.SetParent(parent, false); t.localPosition = at; return t; }
            hunter.verticalAimTransform = Part("Vertical Aim", go.transform, new Vector3(0f, 1.4f, 0f));
            hunter.gunAimTransform = Part("Gun Aim", hunter.verticalAimTransform, new Vector3(0f, 0f, 0.3f));
            var hurt = Part("Hurt Collider", go.transform, Vector3.zero).gameObject;
            hunter.hurtCollider = hurt.AddComponent<HurtCollider>();
            hurt.SetActive(false);
            var body = new GameObject(go.name + " Rigidbody");
            body.transform.SetParent(go.transform.parent, false);
            var er = body.AddComponent<EnemyRigidbody>();
            er.rb = body.AddComponent<Rigidbody>();
            er.followTarget = go.transform;
            hunter.enemy = enemy;
            enemy.Rigidbody = er;
            enemy.Health = go.AddComponent<EnemyHealth>();
        }
    }
}
