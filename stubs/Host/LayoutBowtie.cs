// Host layout of the Bowtie unit: the leave hurt collider, a switched-off trigger on a child.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Bowtie(GameObject go)
        {
            var hurt = new GameObject("Hurt Collider Leave");
            hurt.transform.SetParent(go.transform, false);
            var box = hurt.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.9f, 0f);
            box.isTrigger = true;
            box.enabled = false;
            go.GetComponent<EnemyBowtie>().hurtColliderLeave = box;
        }
    }
}
