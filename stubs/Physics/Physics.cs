// Stand-in for Unity's physics module: bounds-based queries and the plain fixed step (move, push out, contact messages).
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine
{
    public static class Physics
    {
        public const int DefaultRaycastLayers = ~(1 << 2);
        public static Vector3 gravity { get; set; } = new Vector3(0f, -9.81f, 0f);

        const float Skin = 0.01f;
        static readonly HashSet<(int, int)> s_Ignored = new HashSet<(int, int)>();
        static Dictionary<(int, int, bool), (Collider a, Collider b)> s_Pairs = new Dictionary<(int, int, bool), (Collider, Collider)>();

        internal static void ResetState()
        {
            gravity = new Vector3(0f, -9.81f, 0f);
            s_Ignored.Clear();
            s_Pairs.Clear();
        }

        public static void IgnoreCollision(Collider collider1, Collider collider2, bool ignore = true)
        {
            var key = Key(collider1, collider2);
            if (!ignore) { s_Ignored.Remove(key); return; }
            s_Ignored.Add(key);
            s_Pairs.Remove((key.Item1, key.Item2, false));
            s_Pairs.Remove((key.Item1, key.Item2, true));
        }

        // ── Queries ─────────────────────────────────────────────
        public static bool Raycast(Vector3 origin, Vector3 direction, out RaycastHit hitInfo, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            var hits = Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction);
            hitInfo = hits.FirstOrDefault();
            return hits.Count > 0;
        }

        public static bool Raycast(Vector3 origin, Vector3 direction, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Cast(origin, 0f, direction, maxDistance, layerMask, queryTriggerInteraction).Count > 0;

        public static int RaycastNonAlloc(Ray ray, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(ray.origin, 0f, ray.direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int SphereCastNonAlloc(Vector3 origin, float radius, Vector3 direction, RaycastHit[] results, float maxDistance = float.PositiveInfinity,
            int layerMask = DefaultRaycastLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Cast(origin, radius, direction, maxDistance, layerMask, queryTriggerInteraction), results);

        public static int OverlapSphereNonAlloc(Vector3 position, float radius, Collider[] results,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => SphereTouches(c, position, radius)).ToList(), results);

        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation,
            int layerMask = AllLayers, QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
        {
            Bounds box = Collider.Box(center, orientation * new Vector3(halfExtents.x, 0f, 0f),
                orientation * new Vector3(0f, halfExtents.y, 0f), orientation * new Vector3(0f, 0f, halfExtents.z));
            return Fill(Candidates(layerMask, queryTriggerInteraction).Where(c => Overlap(box, c.bounds, 0f)).ToList(), results);
        }

        public static bool CheckSphere(Vector3 position, float radius, int layerMask = DefaultRaycastLayers,
            QueryTriggerInteraction queryTriggerInteraction = QueryTriggerInteraction.UseGlobal)
            => Candidates(layerMask, queryTriggerInteraction).Any(c => SphereTouches(c, position, radius));

        const int AllLayers = ~0;

        static IEnumerable<Collider> Candidates(int mask, QueryTriggerInteraction q) =>
            Object.FindObjectsByType<Collider>(FindObjectsSortMode.None)
                  .Where(c => c.enabled && (mask & (1 << c.gameObject.layer)) != 0 && !(c.isTrigger && q == QueryTriggerInteraction.Ignore));

        static int Fill<T>(List<T> found, T[] results)
        {
            int n = Mathf.Min(found.Count, results.Length);
            for (int i = 0; i < n; i++) results[i] = found[i];
            return n;
        }

        // Ray (radius 0) or sphere sweep against every candidate, nearest first. Shapes that already hold the
        // ray's origin are skipped; a sweep lists shapes it starts in at distance 0.
        static List<RaycastHit> Cast(Vector3 origin, float radius, Vector3 direction, float maxDistance, int mask, QueryTriggerInteraction q)
        {
            var hits = new List<RaycastHit>();
            Vector3 d = direction.normalized;
            if (d == Vector3.zero) return hits;
            foreach (var c in Candidates(mask, q))
            {
                if (radius > 0f && SphereTouches(c, origin, radius))
                {
                    hits.Add(new RaycastHit { collider = c, normal = -d });
                    continue;
                }
                float t; Vector3 point, normal;
                if (c is SphereCollider s)
                {
                    Vector3 center = s.WorldCenter;
                    if (!RaySphere(origin, d, center, s.WorldRadius + radius, out t)) continue;
                    normal = (origin + d * t - center).normalized;
                    point = center + normal * s.WorldRadius;
                }
                else
                {
                    Bounds b = c.bounds;
                    Bounds grown = b;
                    grown.extents += Vector3.one * radius;
                    if (!RayBox(origin, d, grown, out t, out normal)) continue;
                    point = radius > 0f ? b.ClosestPoint(origin + d * t) : origin + d * t;
                }
                if (t <= maxDistance) hits.Add(new RaycastHit { collider = c, point = point, normal = normal, distance = t });
            }
            hits.Sort((a, b) => a.distance.CompareTo(b.distance));
            return hits;
        }

        static bool RaySphere(Vector3 o, Vector3 d, Vector3 c, float r, out float t)
        {
            Vector3 oc = o - c;
            float b = Vector3.Dot(oc, d), cc = Vector3.Dot(oc, oc) - r * r, disc = b * b - cc;
            t = -b - Mathf.Sqrt(Mathf.Max(0f, disc));
            return cc > 0f && disc >= 0f && t >= 0f;
        }

        // Slab test; the normal is the face the ray enters through.
        static bool RayBox(Vector3 o, Vector3 d, Bounds b, out float t, out Vector3 normal)
        {
            float tMin = float.NegativeInfinity, tMax = float.PositiveInfinity;
            normal = Vector3.zero;
            for (int i = 0; i < 3; i++)
            {
                float oi = C(o, i), di = C(d, i), lo = C(b.min, i), hi = C(b.max, i);
                if (Mathf.Abs(di) < 1e-8f) { if (oi < lo || oi > hi) { t = 0f; return false; } continue; }
                float t1 = (lo - oi) / di, t2 = (hi - oi) / di;
                if (t1 > t2) (t1, t2) = (t2, t1);
                if (t1 > tMin) { tMin = t1; normal = Axis(i, -Mathf.Sign(di)); }
                tMax = Mathf.Min(tMax, t2);
            }
            t = tMin;
            return tMin >= 0f && tMin <= tMax;
        }

        static bool SphereTouches(Collider c, Vector3 p, float r)
        {
            if (c is SphereCollider s) return (s.WorldCenter - p).magnitude <= s.WorldRadius + r;
            return (c.bounds.ClosestPoint(p) - p).sqrMagnitude <= r * r;
        }

        static bool Overlap(Bounds a, Bounds b, float skin)
        {
            for (int i = 0; i < 3; i++)
                if (C(a.min, i) - skin >= C(b.max, i) || C(b.min, i) - skin >= C(a.max, i)) return false;
            return true;
        }

        static bool Touching(Collider a, Bounds ba, Collider b, Bounds bb, float skin)
        {
            if (a is SphereCollider sa) return SphereTouches(b, sa.WorldCenter, sa.WorldRadius + skin);
            if (b is SphereCollider sb) return SphereTouches(a, sb.WorldCenter, sb.WorldRadius + skin);
            return Overlap(ba, bb, skin);
        }

        static float C(Vector3 v, int i) => i == 0 ? v.x : i == 1 ? v.y : v.z;
        static Vector3 Axis(int i, float s) => new Vector3(i == 0 ? s : 0f, i == 1 ? s : 0f, i == 2 ? s : 0f);
        static Vector3 Without(Vector3 v, int i) => v - Axis(i, C(v, i));
        static (int, int) Key(Collider a, Collider b)
        {
            int x = a.GetInstanceID(), y = b.GetInstanceID();
            return x < y ? (x, y) : (y, x);
        }

        // ── Fixed step ──────────────────────────────────────────
        internal static void FixedStep(float dt)
        {
            var colliders = Object.FindObjectsByType<Collider>(FindObjectsSortMode.None).Where(c => c.enabled).ToArray();
            var bodies = colliders.Select(c => c.attachedRigidbody).ToArray();
            var solids = colliders.Where((c, i) => !c.isTrigger && (bodies[i] == null || bodies[i].isKinematic)).ToArray();

            foreach (var rb in Object.FindObjectsByType<Rigidbody>(FindObjectsSortMode.None))
            {
                rb.m_StepVelocity = rb.linearVelocity;
                if (rb.isKinematic) continue;
                Vector3 v = rb.linearVelocity + (rb.useGravity ? gravity * dt : Vector3.zero);
                Vector3 w = rb.angularVelocity;
                for (int i = 0; i < 3; i++)
                {
                    if (rb.Frozen(i, false)) v = Without(v, i);
                    if (rb.Frozen(i, true)) w = Without(w, i);
                }
                rb.m_StepVelocity = v;
                rb.transform.position += v * dt;
                if (w != Vector3.zero)
                    rb.transform.rotation = Quaternion.AngleAxis(w.magnitude * dt * Mathf.Rad2Deg, w.normalized) * rb.transform.rotation;
                if (rb.detectCollisions)
                    for (int k = 0; k < colliders.Length; k++)
                        if (bodies[k] == rb && !colliders[k].isTrigger)
                        {
                            Bounds own = colliders[k].bounds;
                            foreach (var other in solids.OrderByDescending(o => OverlapVolume(own, o.bounds)))
                                if (!s_Ignored.Contains(Key(colliders[k], other))) PushOut(rb, colliders[k], other, ref v);
                        }
                rb.linearVelocity = v;
            }
            Contacts(colliders, bodies);
        }

        // The deepest overlaps go first, so the ground a body stands on lifts it clear of seams beside it.
        static float OverlapVolume(Bounds a, Bounds b)
        {
            float v = 1f;
            for (int i = 0; i < 3; i++) v *= Mathf.Max(0f, Mathf.Min(C(a.max, i), C(b.max, i)) - Mathf.Max(C(a.min, i), C(b.min, i)));
            return v;
        }

        // Moves the body out along the axis of least penetration and stops its motion into the contact.
        static void PushOut(Rigidbody rb, Collider own, Collider other, ref Vector3 v)
        {
            Bounds a = own.bounds, b = other.bounds;
            int axis = -1; float push = 0f;
            for (int i = 0; i < 3; i++)
            {
                float up = C(b.max, i) - C(a.min, i), down = C(a.max, i) - C(b.min, i);
                if (up <= 1e-5f || down <= 1e-5f) return;
                if (rb.Frozen(i, false)) continue;
                float d = up < down ? up : -down;
                if (axis < 0 || Mathf.Abs(d) < Mathf.Abs(push)) { axis = i; push = d; }
            }
            if (axis < 0) return;
            rb.transform.position += Axis(axis, push);
            if (C(v, axis) * push < 0f) v = Without(v, axis);
        }

        // Finds touching pairs (one side with a Rigidbody, as Unity requires) and sends enter/stay/exit messages.
        static void Contacts(Collider[] colliders, Rigidbody[] bodies)
        {
            var now = new Dictionary<(int, int, bool), (Collider a, Collider b)>();
            var bounds = colliders.Select(c => c.bounds).ToArray();
            for (int i = 0; i < colliders.Length; i++)
            {
                Rigidbody ra = bodies[i];
                if (ra == null || !ra.detectCollisions) continue;
                for (int j = 0; j < colliders.Length; j++)
                {
                    Rigidbody rb = bodies[j];
                    if (ra == rb || (rb != null && (!rb.detectCollisions || j < i))) continue;
                    Collider a = colliders[i], b = colliders[j];
                    bool trigger = a.isTrigger || b.isTrigger;
                    if (!trigger && ra.isKinematic && (rb == null || rb.isKinematic)) continue;
                    var key = Key(a, b);
                    if (s_Ignored.Contains(key) || !Touching(a, bounds[i], b, bounds[j], trigger ? 0f : Skin)) continue;
                    now[(key.Item1, key.Item2, trigger)] = (a, b);
                }
            }

            var before = s_Pairs;
            s_Pairs = now;
            foreach (var pair in now)
            {
                bool stay = before.ContainsKey(pair.Key);
                if (pair.Key.Item3) Both(pair.Value, stay ? "OnTriggerStay" : "OnTriggerEnter", true);
                else if (!stay) Both(pair.Value, "OnCollisionEnter", false);
            }
            foreach (var pair in before)
                if (!now.ContainsKey(pair.Key)) Both(pair.Value, pair.Key.Item3 ? "OnTriggerExit" : "OnCollisionExit", pair.Key.Item3);
        }

        static void Both((Collider a, Collider b) p, string message, bool trigger)
        {
            Send(p.a, p.b, message, trigger);
            Send(p.b, p.a, message, trigger);
        }

        // To the collider's GameObject and, if different, its Rigidbody's; only while the collider is still live.
        static void Send(Collider self, Collider other, string message, bool trigger)
        {
            if (!self.Live) return;
            object arg = other;
            if (!trigger)
            {
                Vector3 mine = self.attachedRigidbody?.m_StepVelocity ?? Vector3.zero;
                Vector3 theirs = other != null && other.attachedRigidbody != null ? other.attachedRigidbody.m_StepVelocity : Vector3.zero;
                // The other body's velocity relative to this one, as BranchLandingDetector reads it.
                arg = new Collision(other, theirs - mine);
            }
            GameObject go = self.gameObject, body = self.attachedRigidbody?.gameObject;
            go.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
            if (body != null && body != go) body.SendMessage(message, arg, SendMessageOptions.DontRequireReceiver);
        }
    }
}
