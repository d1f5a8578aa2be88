// The host's layout of the Upscream unit: a head transform and the anim part (EnemyUpscreamAnim with its
// Animator) as children, and the Enemy's Rigidbody, Jump and Health parts wired on the enemy object.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Upscream(GameObject go)
        {
            var upscream = go.GetComponent<EnemyUpscream>();
            var head = new GameObject("Head");
            head.transform.SetParent(go.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            upscream.headIdleTransform = head.transform;
            var anim = new GameObject("Anim");
            anim.transform.SetParent(go.transform, false);
            anim.AddComponent<Animator>();
            upscream.upscreamAnim = anim.AddComponent<EnemyUpscreamAnim>();
            var enemy = go.GetComponent<Enemy>();
            enemy.Rigidbody = go.AddComponent<EnemyRigidbody>();
            enemy.Rigidbody.rb = go.GetComponent<Rigidbody>();
            enemy.Jump = go.AddComponent<EnemyJump>();
            enemy.Health = go.AddComponent<EnemyHealth>();
        }
    }
}
