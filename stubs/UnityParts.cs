// Stand-in for the Unity engine's parts that src/ touches (UnityEngine, UnityEngine.AI): renderers and
// their world bounds, box colliders and Physics.RaycastAll, Rigidbody, Animator, Camera and
// NavMeshAgent. Not the engine: nothing is drawn or simulated; the host moves bodies itself.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public class Renderer : Component
    {
        private bool isEnabled = true;

        public bool enabled { get => isEnabled; set => isEnabled = value; }

        // The mesh's box in the renderer's own space.
        public Bounds localBounds { get; set; }

        // The world box around the local box.
        public Bounds bounds
        {
            get
            {
                Vector3 size = localBounds.size;
                Bounds world = new Bounds(transform.TransformPoint(localBounds.center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 offset = new Vector3((corner & 1) - 0.5f, ((corner >> 1) & 1) - 0.5f, ((corner >> 2) & 1) - 0.5f);
                    world.Encapsulate(transform.TransformPoint(localBounds.center + Vector3.Scale(offset, size)));
                }
                return world;
            }
        }
    }

    public class MeshRenderer : Renderer
    {
    }

    public class SkinnedMeshRenderer : Renderer
    {
    }

    public class Collider : Component
    {
        private bool isEnabled = true;

        public bool enabled { get => isEnabled; set => isEnabled = value; }
    }

    public class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;
    }

    public struct RaycastHit
    {
        public Collider collider { get; internal set; }
        public Vector3 point { get; internal set; }
        public float distance { get; internal set; }
    }

    public static class Physics
    {
        // Every enabled box collider on an active object that the ray enters within maxDistance; a
        // collider that holds the origin is not hit.
        public static RaycastHit[] RaycastAll(Vector3 origin, Vector3 direction, float maxDistance)
        {
            Vector3 step = direction.normalized * maxDistance;
            List<RaycastHit> hits = new List<RaycastHit>();
            foreach (BoxCollider box in Object.FindObjectsOfType<BoxCollider>().Where(b => b.enabled))
            {
                // In the box's own space the ray is a segment from a to a + d, entered at `enter`.
                Vector3 a = box.transform.InverseTransformPoint(origin) - box.center;
                Vector3 d = box.transform.InverseTransformPoint(origin + step) - box.center - a;
                float enter = 0f, exit = 1f;
                for (int axis = 0; axis < 3 && enter <= exit; axis++)
                {
                    float half = box.size[axis] / 2f;
                    if (Math.Abs(d[axis]) < 1e-7f)
                    {
                        exit = Math.Abs(a[axis]) <= half ? exit : -1f;
                        continue;
                    }
                    float t1 = (-half - a[axis]) / d[axis], t2 = (half - a[axis]) / d[axis];
                    enter = Math.Max(enter, Math.Min(t1, t2));
                    exit = Math.Min(exit, Math.Max(t1, t2));
                }
                if (enter <= exit && enter > 0f)
                {
                    hits.Add(new RaycastHit { collider = box, point = origin + step * enter, distance = enter * maxDistance });
                }
            }
            return hits.ToArray();
        }
    }

    public class Rigidbody : Component
    {
        public bool isKinematic { get; set; }
        public Vector3 velocity { get; set; }
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; }
    }

    public class Animator : Behaviour
    {
        private Dictionary<string, bool> bools = new Dictionary<string, bool>();

        public AnimatorControllerParameter[] parameters { get; internal set; } = new AnimatorControllerParameter[0];

        public void SetBool(string name, bool value) => bools[name] = value;
        public bool GetBool(string name) => bools.TryGetValue(name, out bool value) && value;
    }

    public class Camera : Behaviour
    {
        public static Camera main => Object.FindObjectsOfType<Camera>().FirstOrDefault(c => c.enabled);
    }
}

namespace UnityEngine.AI
{
    public class NavMeshAgent : Behaviour
    {
    }
}
