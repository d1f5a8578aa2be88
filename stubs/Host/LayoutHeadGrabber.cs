// Layout of the head grabber in the host: its Enemy's Jump on the grabber itself.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void HeadGrabber(GameObject go) => go.GetComponent<Enemy>().Jump = go.AddComponent<EnemyJump>();
    }
}
