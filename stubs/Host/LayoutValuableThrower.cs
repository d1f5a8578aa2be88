// The host's layout of the ValuableThrower unit: the Enemy's Health part wired, and a valuable (its own
// object on layer PhysGrabObject: ValuableObject, PhysGrabObject, impact detector, a falling Rigidbody of
// mass 2) on the floor 1.5 m in front of it, for its pick-up and throw.
using UnityEngine;

namespace Host
{
    public sealed partial class Level
    {
        private static void ValuableThrower(GameObject go)
        {
            go.GetComponent<Enemy>().Health = go.AddComponent<EnemyHealth>();
            var valuable = new GameObject(go.name + " Valuable") { layer = LayerMask.NameToLayer("PhysGrabObject") };
            valuable.transform.position = go.transform.position + go.transform.forward * 1.5f;
            var box = valuable.AddComponent<BoxCollider>();
            box.center = new Vector3(0f, 0.2f, 0f);
            box.size = new Vector3(0.4f, 0.4f, 0.4f);
            valuable.AddComponent<Rigidbody>().mass = 2f;
            valuable.AddComponent<ValuableObject>();
            valuable.AddComponent<PhysGrabObjectImpactDetector>();
            valuable.AddComponent<PhysGrabObject>().massOriginal = 2f;
        }
    }
}
