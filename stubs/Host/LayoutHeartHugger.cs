// Layout of the heart hugger in the host: a head child wired as its headLook.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void HeartHugger(GameObject go)
        {
            var head = new GameObject("HeadLook");
            head.transform.SetParent(go.transform, false);
            head.transform.localPosition = new Vector3(0f, 1.5f, 0f);
            go.GetComponent<EnemyHeartHugger>().headLook = head.transform;
        }
    }
}
