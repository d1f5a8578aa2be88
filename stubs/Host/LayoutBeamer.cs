// Host layout of the Beamer unit: the vertical aim pivot and the laser ray, side by side under the body
// (the controller pitches each of them locally).
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void Beamer(GameObject go)
        {
            var beamer = go.GetComponent<EnemyBeamer>();
            var aim = new GameObject("Aim Vertical");
            var laser = new GameObject("Laser Ray");
            aim.transform.SetParent(go.transform, false);
            laser.transform.SetParent(go.transform, false);
            aim.transform.localPosition = laser.transform.localPosition = new Vector3(0f, 1.2f, 0.3f);
            beamer.aimVerticalTransform = aim.transform;
            beamer.laserRayTransform = laser.transform;
        }
    }
}
