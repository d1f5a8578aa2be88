// Stand-in for the Unity engine's navigation (NavMeshAgent, NavMesh), written from the plug-in's
// calls. The "nav mesh" is the top of the Default-layer colliders; agents walk straight lines.
using System.Linq;

namespace UnityEngine.AI
{
    public struct NavMeshHit
    {
        public Vector3 position { get; set; }
        public Vector3 normal { get; set; }
        public float distance { get; set; }
        public bool hit { get; set; }
    }

    public static class NavMesh
    {
        public const int AllAreas = -1;

        // The nearest floor point (top of a Default-layer collider) within maxDistance.
        public static bool SamplePosition(Vector3 sourcePosition, out NavMeshHit hit, float maxDistance, int areaMask)
        {
            hit = default;
            // The areaMask is ignored here, so any floor counts, while Unity samples only the nav
            // mesh areas the mask names.
            var hits = Physics.Query(sourcePosition + Vector3.up * maxDistance, Vector3.down, 0f, maxDistance * 2f, 1, QueryTriggerInteraction.Ignore)
                .Where(h => h.normal.y > 0.5f && Vector3.Distance(h.point, sourcePosition) <= maxDistance)
                .OrderBy(h => Vector3.Distance(h.point, sourcePosition)).ToList();
            if (hits.Count == 0) return false;
            hit = new NavMeshHit { position = hits[0].point, normal = hits[0].normal, distance = Vector3.Distance(hits[0].point, sourcePosition), hit = true };
            return true;
        }
    }

    public class NavMeshAgent : Behaviour
    {
        Vector3 dest, vel;
        int velocityFrame = -1;
        public float speed { get; set; } = 3.5f;
        public float acceleration { get; set; } = 8f;
        public float angularSpeed { get; set; } = 120f;
        public float stoppingDistance { get; set; }
        public bool updateRotation { get; set; } = true;
        public bool updatePosition { get; set; } = true;
        public bool isStopped { get; set; }
        public bool hasPath { get; private set; }
        /// <summary>
        /// This is always false here because a path takes effect at once, while Unity may compute a
        /// path over later frames and report it pending meanwhile.
        /// </summary>
        public bool pathPending => false;
        public Vector3 velocity { get => vel; set { vel = value; velocityFrame = Time.frameCount; } }
        public Vector3 desiredVelocity => hasPath && !isStopped ? Flat(dest - transform.position).normalized * speed : Vector3.zero;
        public Vector3 destination { get => dest; set => SetDestination(value); }
        public float remainingDistance => hasPath ? Flat(dest - transform.position).magnitude : 0f;
        public bool isOnNavMesh => isActiveAndEnabled && NavMesh.SamplePosition(transform.position, out _, 1f, NavMesh.AllAreas);
        public Vector3 nextPosition { get => transform.position; set => transform.position = value; }

        static Vector3 Flat(Vector3 v) => new Vector3(v.x, 0f, v.z);

        /// <summary>
        /// A destination is always accepted here, even off the floor, while Unity returns false
        /// when it cannot request one, for example when the agent is off the nav mesh.
        /// </summary>
        public bool SetDestination(Vector3 target)
        {
            dest = target;
            hasPath = true;
            return true;
        }
        public void ResetPath() { hasPath = false; vel = Vector3.zero; }
        public bool Warp(Vector3 newPosition)
        {
            transform.position = newPosition;
            ResetPath();
            return true;
        }
        /// <summary>
        /// The offset is added as it is, while Unity keeps this movement on the nav mesh.
        /// </summary>
        public void Move(Vector3 offset) => transform.position += offset;

        // One step: follow the path, or move by a velocity set from outside, braking at the acceleration in the
        // frames it is not set again.
        internal void Step(float dt)
        {
            Vector3 pos = transform.position, move;
            if (hasPath && !isStopped)
            {
                Vector3 to = Flat(dest - pos);
                if (to.magnitude <= Mathf.Max(stoppingDistance, 0.001f)) { hasPath = false; vel = Vector3.zero; return; }
                move = Vector3.ClampMagnitude(to, speed * dt);
                vel = move / dt;
            }
            else if (hasPath) { vel = Vector3.zero; return; }
            else
            {
                if (velocityFrame != Time.frameCount) vel = Vector3.MoveTowards(vel, Vector3.zero, acceleration * dt);
                move = vel * dt;
            }
            if (move == Vector3.zero) return;
            Vector3 next = pos + move;
            if (NavMesh.SamplePosition(next, out var floor, 0.6f, NavMesh.AllAreas)) next.y = floor.position.y;
            if (updatePosition) transform.position = next;
            Vector3 flat = Flat(move);
            if (updateRotation && flat.sqrMagnitude > 1e-8f)
                transform.rotation = Quaternion.RotateTowards(transform.rotation, Quaternion.LookRotation(flat), angularSpeed * dt);
        }

        internal static void Simulate(float dt)
        {
            foreach (var go in World.objects.ToArray())
                if (!go.destroyed && go.activeInHierarchy)
                    foreach (var a in go.components.OfType<NavMeshAgent>().ToArray())
                        if (!a.destroyed && a.enabled) a.Step(dt);
        }
    }
}
