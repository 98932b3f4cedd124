// Stand-in for Unity's batched physics queries (UnityEngine.RaycastCommand and RaycastHit): each ray
// is intersected with the triangles of the MeshColliders of active GameObjects, in world space.
using Unity.Collections;
using Unity.Jobs;
using Unity.Mathematics;

namespace UnityEngine
{
    public struct RaycastCommand
    {
        public Vector3 from;
        public Vector3 direction;
        public float distance;
        public int layerMask;
        public int maxHits;

        public RaycastCommand(Vector3 from, Vector3 direction, float distance, int layerMask, int maxHits)
        {
            this.from = from;
            this.direction = direction;
            this.distance = distance;
            this.layerMask = layerMask;
            this.maxHits = maxHits;
        }

        /// <summary>
        /// Writes for each command the nearest hit within its distance, or a zeroed hit when the ray
        /// hits nothing. Layers are not modelled, and each command gets one hit.
        /// </summary>
        public static JobHandle ScheduleBatch(NativeArray<RaycastCommand> commands, NativeArray<RaycastHit> results, int minCommandsPerJob, JobHandle dependsOn)
        {
            for (int i = 0; i < commands.Length; i++)
            {
                var command = commands[i];
                float3 origin = command.from;
                var direction = math.normalize(command.direction);
                var hit = default(RaycastHit);

                foreach (var gameObject in GameObject.s_allGameObjects)
                {
                    var collider = gameObject.activeSelf ? gameObject.GetComponent<MeshCollider>() : null;
                    if (collider == null || collider.sharedMesh == null)
                    {
                        continue;
                    }

                    float4x4 localToWorld = collider.transform.localToWorldMatrix;
                    var vertices = collider.sharedMesh.vertices;
                    var triangles = collider.sharedMesh.triangles;
                    for (int face = 0; face < triangles.Length / 3; face++)
                    {
                        // Moller-Trumbore: u and v weigh the triangle's second and third vertex.
                        var v0 = math.transform(localToWorld, vertices[triangles[face * 3]]);
                        var e1 = math.transform(localToWorld, vertices[triangles[face * 3 + 1]]) - v0;
                        var e2 = math.transform(localToWorld, vertices[triangles[face * 3 + 2]]) - v0;
                        var p = math.cross(direction, e2);
                        var det = math.dot(e1, p);
                        if (math.abs(det) < 1e-12f)
                        {
                            continue;
                        }

                        var s = origin - v0;
                        var q = math.cross(s, e1);
                        var u = math.dot(s, p) / det;
                        var v = math.dot(direction, q) / det;
                        var t = math.dot(e2, q) / det;
                        var nearer = hit.m_Collider == 0 || t < hit.m_Distance;
                        if (u >= 0f && v >= 0f && u + v <= 1f && t >= 0f && t <= command.distance && nearer)
                        {
                            hit = new RaycastHit
                            {
                                m_Point = origin + direction * t,
                                m_Normal = math.normalize(math.cross(e1, e2)),
                                m_FaceID = face,
                                m_Distance = t,
                                m_UV = new Vector2(u, v),
                                m_Collider = collider.GetInstanceID()
                            };
                        }
                    }
                }

                results[i] = hit;
            }

            return dependsOn;
        }
    }

    /// <summary>
    /// The fields are laid out as Unity lays them out, which the surface ray tracer relies on when
    /// it reads a hit as its own ExposedHit.
    /// </summary>
    public struct RaycastHit
    {
        internal Vector3 m_Point;
        internal Vector3 m_Normal;
        internal int m_FaceID;
        internal float m_Distance;
        internal Vector2 m_UV;
        internal int m_Collider;

        public Vector3 point
        {
            get { return m_Point; }
        }

        public Vector3 normal
        {
            get { return m_Normal; }
        }

        public int triangleIndex
        {
            get { return m_FaceID; }
        }

        public Vector3 barycentricCoordinate
        {
            get { return new Vector3(1f - m_UV.x - m_UV.y, m_UV.x, m_UV.y); }
        }
    }
}
