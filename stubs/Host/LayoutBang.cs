// Host layout of the Bang unit: the rotation transform its controller turns with the camera.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Bang(GameObject go)
        {
            var rotation = new GameObject("Rotation");
            rotation.transform.SetParent(go.transform, false);
            go.GetComponent<EnemyBang>().rotationTransform = rotation.transform;
        }
    }
}
