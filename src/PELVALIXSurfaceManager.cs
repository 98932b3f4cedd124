/*
 * Keeps a registry of surface templates and of the surfaces in the scene. It also keeps
 * per-surface material data in persistent native buffers, plus packed mesh geometry with computed
 * vertex normals for surfaces whose template allows mesh smoothing. Register and Unregister keep
 * id-to-slot hash maps aligned with dense lists through swap-back removal. A removed mesh's buffer
 * block is parked for reuse by a same-sized mesh until FreeUnusedMemory compacts the packed
 * buffers. ScheduleJobs runs a job that moves each raycast hit onto a curved triangle built from
 * those normals, then a job that fills in material and template id; both key on the surface id in
 * each result's userdata. Apart from InitTemplates, the public static members do nothing, or
 * return a default, once isQuitting is set.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;

using PelvaLix;

using Unity.Burst;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Jobs;
using Unity.Mathematics;

using UnityEngine;

public sealed class PELVALIXSurfaceManager : Singletone<PELVALIXSurfaceManager>
{
    /// <summary>
    /// Every known template; a template's position here is what IndexOf returns and what Get(int)
    /// accepts.
    /// </summary>
    private readonly List<PELVALIXSurfaceTemplate> m_allTemplates = new List<PELVALIXSurfaceTemplate>();
    /// <summary>
    /// Distinct templates used by registered surfaces, index-aligned with m_refCounters; every
    /// change to one list is made to the other at the same index.
    /// </summary>
    private readonly List<PELVALIXSurfaceTemplate> m_sceneTemplates = new List<PELVALIXSurfaceTemplate>();
    private readonly List<PELVALIXSurface> m_sceneSurfaces = new List<PELVALIXSurface>();

    /// <summary>
    /// Number of registered surfaces using the template at the same index of m_sceneTemplates; the
    /// template leaves the scene list when its count reaches zero.
    /// </summary>
    private readonly List<int> m_refCounters = new List<int>();

    /// <summary>
    /// Maps a surface id to its slot in m_surfaceMaterialInfoList; m_surfaceMaterialIdList holds
    /// the id of each slot so the map can be repaired after a swap-back removal.
    /// </summary>
    private NativeHashMap<int, int> m_surfaceIdToMaterialInfoIndex;
    private NativeList<SurfaceMaterialInfo> m_surfaceMaterialInfoList;
    private List<int> m_surfaceMaterialIdList;

    /// <summary>
    /// Same id-to-slot scheme for meshes; slot i of m_surfaceMeshInfoList, m_surfaceMeshIdList and
    /// m_surfaceTransformList all describe the same surface.
    /// </summary>
    private NativeHashMap<int, int> m_surfaceIdToMeshInfoIndex;
    private NativeList<SurfaceMeshInfo> m_surfaceMeshInfoList;
    private List<int> m_surfaceMeshIdList;

    /// <summary>
    /// Local-to-world matrix of each meshed surface as recorded at registration.
    /// </summary>
    private NativeList<float4x4> m_surfaceTransformList;
    /// <summary>
    /// Concatenated geometry of all meshed surfaces, addressed per surface by SurfaceMeshInfo
    /// ranges; normals share the vertex ranges, and triangle entries stay mesh-local indices that
    /// readers offset by vertRange.start.
    /// </summary>
    private NativeList<float3> m_packedVertices;
    private NativeList<float3> m_packedNormals;
    private NativeList<int> m_packedTriangles;

    /// <summary>
    /// Blocks left in the packed buffers by unregistered meshes; their data stays in place until a
    /// mesh with identical vertex and index counts reuses the block or FreeUnusedMemoryInternal
    /// cuts it out.
    /// </summary>
    private List<SurfaceMeshInfo> m_freeMeshes;

    /// <summary>
    /// Templates added here are copied into m_allTemplates only when Init runs, so calls after Init
    /// do not change the template list.
    /// </summary>
    public static void InitTemplates(IEnumerable<PELVALIXSurfaceTemplate> templates)
    {
        m_initTemplates.AddRange(templates);
    }

    protected override void Init()
    {
        // Templates loaded from Resources come first, so their indices precede those of any passed
        // through InitTemplates.
        m_allTemplates.AddRange(Resources.LoadAll<PELVALIXSurfaceTemplate>("Materials/"));

        m_allTemplates.AddRange(m_initTemplates);

        m_surfaceMaterialIdList = new List<int>();
        m_surfaceMeshIdList = new List<int>();

        m_freeMeshes = new List<SurfaceMeshInfo>();

        if (!m_surfaceIdToMaterialInfoIndex.IsCreated)
        {
            m_surfaceIdToMaterialInfoIndex = new NativeHashMap<int, int>(1, Allocator.Persistent);
            m_surfaceMaterialInfoList = new NativeList<SurfaceMaterialInfo>(Allocator.Persistent);

            m_surfaceIdToMeshInfoIndex = new NativeHashMap<int, int>(1, Allocator.Persistent);
            m_surfaceMeshInfoList = new NativeList<SurfaceMeshInfo>(Allocator.Persistent);

            m_surfaceTransformList = new NativeList<float4x4>(Allocator.Persistent);
            // The packed buffers start with room for 8000 vertices and 16000 triangle indices and
            // grow as meshes are appended.
            m_packedVertices = new NativeList<float3>(8000, Allocator.Persistent);
            m_packedNormals = new NativeList<float3>(8000, Allocator.Persistent);
            m_packedTriangles = new NativeList<int>(16000, Allocator.Persistent);
        }

        // Registers PELVALIXSurfaceRayTracer with Simulator as the default ray tracer type.
        Simulator.SetDefaultRayTracer<PELVALIXSurfaceRayTracer>();
    }

    protected override void Shutdown()
    {
        m_surfaceMaterialIdList.Clear();
        m_surfaceMeshIdList.Clear();

        m_freeMeshes.Clear();

        // The IsCreated check keeps a repeated Shutdown from disposing the native containers
        // twice.
        if (m_surfaceIdToMaterialInfoIndex.IsCreated)
        {
            m_surfaceIdToMaterialInfoIndex.Dispose();
            m_surfaceMaterialInfoList.Dispose();

            m_surfaceIdToMeshInfoIndex.Dispose();
            m_surfaceMeshInfoList.Dispose();

            m_surfaceTransformList.Dispose();
            m_packedVertices.Dispose();
            m_packedNormals.Dispose();
            m_packedTriangles.Dispose();
        }
    }

    /// <summary>
    /// Static, so templates can be queued before the singleton instance exists.
    /// </summary>
    static List<PELVALIXSurfaceTemplate> m_initTemplates = new List<PELVALIXSurfaceTemplate>();

    /// <summary>
    /// Returns -1 for a template not in the list, and 0 while quitting.
    /// </summary>
    public static int IndexOf(PELVALIXSurfaceTemplate template)
    {
        if (!isQuitting)
        {
            return instance.m_allTemplates.IndexOf(template);
        }

        return 0;
    }

    /// <summary>
    /// Returns null for an out-of-range index or while quitting.
    /// </summary>
    public static PELVALIXSurfaceTemplate Get(int index)
    {
        if (!isQuitting)
        {
            if (index >= 0 && index < instance.m_allTemplates.Count)
            {
                return instance.m_allTemplates[index];
            }
        }

        return null;
    }

    /// <summary>
    /// Linear search by Unity object name; the first match wins, and null is returned when none
    /// matches.
    /// </summary>
    public static PELVALIXSurfaceTemplate Get(string name)
    {
        if (!isQuitting)
        {
            var templates = instance.m_allTemplates;
            for (int i = 0, count = templates.Count; i < count; i++)
            {
                if (templates[i].name == name)
                {
                    return templates[i];
                }
            }
        }

        return null;
    }

    /// <summary>
    /// The ReadOnlyCollection wraps the live list, so later changes to the list show through the
    /// returned view.
    /// </summary>
    public static ReadOnlyCollection<PELVALIXSurfaceTemplate> GetAllTemplates()
    {
        if (!isQuitting)
        {
            return new ReadOnlyCollection<PELVALIXSurfaceTemplate>(instance.m_allTemplates);
        }

        return null;
    }

    public static ReadOnlyCollection<PELVALIXSurface> GetSceneSurfaces()
    {
        if (!isQuitting)
        {
            return new ReadOnlyCollection<PELVALIXSurface>(instance.m_sceneSurfaces);
        }

        return null;
    }

    public static ReadOnlyCollection<PELVALIXSurfaceTemplate> GetSceneTemplates()
    {
        if (!isQuitting)
        {
            return new ReadOnlyCollection<PELVALIXSurfaceTemplate>(instance.m_sceneTemplates);
        }

        return null;
    }

    public static int allTemplatesCount
    {
        get
        {
            if (!isQuitting)
            {
                return instance.m_allTemplates.Count;
            }

            return 0;
        }
    }

    public static void Register(PELVALIXSurface surface)
    {
        if (!isQuitting)
        {
            instance.RegisterInternal(surface);
        }
    }

    public static void Unregister(PELVALIXSurface surface)
    {
        if (!isQuitting)
        {
            instance.UnregisterInternal(surface);
        }
    }

    /// <summary>
    /// On entry each result's userdata must hold the id of the surface that was hit, and hits must
    /// line up with results by index; while quitting, depends is returned unchanged.
    /// </summary>
    public static JobHandle ScheduleJobs(NativeArray<RaycastResult> results, NativeArray<RaycastHit> hits, int length, int innerloopBatchCount, JobHandle depends = default)
    {
        if (!isQuitting)
        {
            return instance.ScheduleJobsInternal(results, hits, length, innerloopBatchCount, depends);
        }

        return depends;
    }

    public static void FreeUnusedMemory()
    {
        if (!isQuitting)
        {
            instance.FreeUnusedMemoryInternal();
        }
    }

    public static void VisualizeSurface(PELVALIXSurface surface)
    {
        if (!isQuitting)
        {
            instance.VisualizeSurfaceInternal(surface);
        }
    }

    /// <summary>
    /// The scene list and template counts grow on every call, but a second registration of an id
    /// already present leaves the material and mesh tables unchanged because TryAdd fails.
    /// </summary>
    private void RegisterInternal(PELVALIXSurface surface)
    {
        if (surface != null)
        {
            m_sceneSurfaces.Add(surface);

            if (surface.template != null)
            {
                var index = m_sceneTemplates.IndexOf(surface.template);
                if (index == -1)
                {
                    m_sceneTemplates.Add(surface.template);
                    m_refCounters.Add(1);
                }
                else
                {
                    m_refCounters[index]++;
                }
            }

            var id = surface.id;
            // The map is given the next slot, which is the current list length, and the entry is
            // appended right after so the two stay aligned.
            if (m_surfaceIdToMaterialInfoIndex.TryAdd(id, m_surfaceMaterialInfoList.Length))
            {
                m_surfaceMaterialIdList.Add(id);
                m_surfaceMaterialInfoList.Add(GetSurfaceMaterialInfo(surface));
            }

            // The slot is reserved before the mesh is read and removed again when the surface has
            // no usable mesh, so only smoothable surfaces appear in the mesh tables.
            if (m_surfaceIdToMeshInfoIndex.TryAdd(id, m_surfaceMeshInfoList.Length))
            {
                if (TryGetSurfaceMesh(surface, out var surfaceMeshInfo))
                {
                    m_surfaceMeshIdList.Add(id);
                    m_surfaceMeshInfoList.Add(surfaceMeshInfo);
                    m_surfaceTransformList.Add(surface.transform.localToWorldMatrix);
                }
                else
                {
                    m_surfaceIdToMeshInfoIndex.Remove(id);
                }
            }
        }
    }

    private void UnregisterInternal(PELVALIXSurface surface)
    {
        if (surface != null)
        {
            m_sceneSurfaces.Remove(surface);

            var id = surface.id;

            // The IsCreated checks let an unregister that happens after Shutdown skip the disposed
            // native containers.
            if (m_surfaceIdToMaterialInfoIndex.IsCreated)
            {
                if (m_surfaceIdToMaterialInfoIndex.TryGetValue(id, out var idx))
                {
                    m_surfaceIdToMaterialInfoIndex.Remove(id);

                    // Swap-back moves the last slot into idx in every parallel list; if another id
                    // now sits at idx, its map entry is rewritten, since TryAdd does not
                    // overwrite. Example: ids [A, B, C], removing A leaves [C, B] and maps C to 0.
                    m_surfaceMaterialIdList.RemoveAtSwapBack(idx);

                    m_surfaceMaterialInfoList.RemoveAtSwapBack(idx);
                    if (idx < m_surfaceMaterialIdList.Count)
                    {
                        m_surfaceIdToMaterialInfoIndex.Remove(m_surfaceMaterialIdList[idx]);
                        m_surfaceIdToMaterialInfoIndex.TryAdd(m_surfaceMaterialIdList[idx], idx);
                    }
                }
            }

            if (m_surfaceIdToMeshInfoIndex.IsCreated)
            {
                if (m_surfaceIdToMeshInfoIndex.TryGetValue(id, out var idx))
                {
                    m_surfaceIdToMeshInfoIndex.Remove(id);

                    m_surfaceMeshIdList.RemoveAtSwapBack(idx);

                    // The block is parked for reuse rather than removed, so no other mesh's ranges
                    // shift here.
                    m_freeMeshes.Add(m_surfaceMeshInfoList[idx]);

                    m_surfaceMeshInfoList.RemoveAtSwapBack(idx);
                    m_surfaceTransformList.RemoveAtSwapBack(idx);
                    if (idx < m_surfaceMeshIdList.Count)
                    {
                        m_surfaceIdToMeshInfoIndex.Remove(m_surfaceMeshIdList[idx]);
                        m_surfaceIdToMeshInfoIndex.TryAdd(m_surfaceMeshIdList[idx], idx);
                    }

                    // Once no meshed surface remains, every parked block is released at once.
                    if (m_surfaceIdToMeshInfoIndex.Count() == 0)
                    {
                        FreeUnusedMemoryInternal();
                    }
                }
            }

            if (surface.template != null)
            {
                var index = m_sceneTemplates.IndexOf(surface.template);
                if (index != -1)
                {
                    m_refCounters[index]--;
                    if (m_refCounters[index] == 0)
                    {
                        // The counter list is swapped back the same way so it stays aligned with
                        // m_sceneTemplates.
                        m_sceneTemplates.RemoveAtSwapBack(index);
                        m_refCounters.RemoveAtSwapBack(index);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Per-surface data that the SetupMaterial job copies into a raycast result.
    /// </summary>
    internal struct SurfaceMaterialInfo
    {
        public NativeMaterial material;
        public int templateID;
    }

    private SurfaceMaterialInfo GetSurfaceMaterialInfo(PELVALIXSurface surface)
    {
        // A surface without a material gets NativeMaterial.Null.
        return new SurfaceMaterialInfo
        {
            material = surface.pelvalixMaterial != null ? surface.pelvalixMaterial.GetNative() : NativeMaterial.Null,
            templateID = surface.templateIndex
        };
    }

    /// <summary>
    /// Locates one surface's geometry: vertRange covers m_packedVertices and m_packedNormals,
    /// trisRange covers m_packedTriangles at three indices per triangle.
    /// </summary>
    internal struct SurfaceMeshInfo
    {
        public RangeInt vertRange;
        public RangeInt trisRange;
    }

    /// <summary>
    /// Reads the MeshCollider's shared mesh, computes smooth vertex normals, and copies positions,
    /// normals and indices into a reused or newly appended block. Returns false before touching the
    /// buffers when the template disallows smoothing or the mesh is missing or not CPU-readable.
    /// </summary>
    private unsafe bool TryGetSurfaceMesh(PELVALIXSurface surface, out SurfaceMeshInfo surfaceMeshInfo)
    {
        surfaceMeshInfo = default;

        if (surface.template == null || !surface.template.allowMeshSmooth)
        {
            return false;
        }

        var mc = surface.GetComponent<MeshCollider>();
        if (mc == null || mc.sharedMesh == null || !mc.sharedMesh.isReadable)
        {
            return false;
        }

        var msh = mc.sharedMesh;
        var triangleData = msh.triangles;
        var positionData = msh.vertices;

        var trisCount = triangleData.Length;
        var vertCount = positionData.Length;

        // Scratch array for the normal jobs, disposed once its contents have been copied.
        var normalData = new NativeArray<float3>(vertCount, Allocator.TempJob, NativeArrayOptions.UninitializedMemory);

        // Only an exact size match is reused; otherwise the block is appended at the current ends
        // of the buffers, which grow uninitialized because the copies below fill them.
        if (!TryGetFreeSurfaceMesh(vertCount, trisCount, out surfaceMeshInfo))
        {
            surfaceMeshInfo.vertRange = new RangeInt(m_packedVertices.Length, vertCount);
            surfaceMeshInfo.trisRange = new RangeInt(m_packedTriangles.Length, trisCount);

            m_packedVertices.ResizeUninitialized(m_packedVertices.Length + vertCount);
            m_packedNormals.ResizeUninitialized(m_packedNormals.Length + vertCount);
            m_packedTriangles.ResizeUninitialized(m_packedTriangles.Length + trisCount);
        }

        // Pinning keeps the GC from moving the managed arrays while the jobs read them through
        // wrapped NativeArrays and while MemCpy copies from them; both handles are released at the
        // end.
        var triPtr = UnsafeUtility.PinGCArrayAndGetDataAddress(triangleData, out var triHandle);
        var posPtr = UnsafeUtility.PinGCArrayAndGetDataAddress(positionData, out var posHandle);

        // The normals are built in three steps: clear, accumulate every face normal, then
        // normalize. Each step depends on the previous handle. Triangles share vertices, so the
        // accumulation runs as one batch on one worker.
        var h1 = new Jobs.ResetNormals { normals = normalData }.Schedule(normalData.Length, 128);
        // Mathf.Max keeps the batch size valid when the mesh has no triangles.
        h1 = new Jobs.AddTriangleNormalToNormals
        {
            triangles = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<int>(triPtr, trisCount, Allocator.None),
            vertices = NativeArrayUnsafeUtility.ConvertExistingDataToNativeArray<float3>(posPtr, vertCount, Allocator.None),
            normals = normalData
        }.Schedule(triangleData.Length / 3, Mathf.Max(1, triangleData.Length / 3), h1);
        h1 = new Jobs.NormalizeNormals { normals = normalData }.Schedule(normalData.Length, 128, h1);

        // The copies below read normalData on the main thread, so the jobs must be finished first.
        h1.Complete();

        // Indices are copied unchanged, so they remain relative to the start of this mesh's vertex
        // block.
        CopyRange(m_packedVertices, surfaceMeshInfo.vertRange.start, posPtr, vertCount);
        CopyRange(m_packedNormals, surfaceMeshInfo.vertRange.start, normalData.GetUnsafePtr(), vertCount);
        CopyRange(m_packedTriangles, surfaceMeshInfo.trisRange.start, triPtr, trisCount);

        normalData.Dispose();

        UnsafeUtility.ReleaseGCObject(triHandle);
        UnsafeUtility.ReleaseGCObject(posHandle);

        return true;
    }

    /// <summary>
    /// First fit requiring equal vertex and index counts, so a reused block exactly fills its old
    /// space; the matched entry leaves the free list.
    /// </summary>
    private bool TryGetFreeSurfaceMesh(int vertCount, int trisCount, out SurfaceMeshInfo surfaceMeshInfo)
    {
        for (int i = 0, count = m_freeMeshes.Count; i < count; i++)
        {
            var freeMesh = m_freeMeshes[i];
            if (freeMesh.vertRange.length == vertCount && freeMesh.trisRange.length == trisCount)
            {
                surfaceMeshInfo = freeMesh;

                m_freeMeshes.RemoveAtSwapBack(i);

                return true;
            }
        }

        surfaceMeshInfo = default;
        return false;
    }

    /// <summary>
    /// Raw byte copy of count elements into list starting at element start; the list must already
    /// be long enough, as no bounds are checked.
    /// </summary>
    private unsafe void CopyRange<T>(NativeList<T> list, int start, void* elements, int count) where T : unmanaged
    {
        var typeSize = UnsafeUtility.SizeOf<T>();
        UnsafeUtility.MemCpy((byte*)list.GetUnsafePtr() + start * typeSize, elements, typeSize * count);
    }

    /// <summary>
    /// Cuts every parked block out of the packed buffers, then moves each live mesh's start left by
    /// the lengths of freed blocks that lay before it. Example: a freed vertex block at start 0,
    /// length 100, moves a live mesh at start 250 to 150. The info and transform lists then have
    /// their spare capacity trimmed.
    /// </summary>
    private void FreeUnusedMemoryInternal()
    {
        if (m_freeMeshes.Count != 0)
        {
            RemoveRanges(m_packedVertices, m_freeMeshes.ConvertAll(x => x.vertRange));
            RemoveRanges(m_packedNormals, m_freeMeshes.ConvertAll(x => x.vertRange));
            RemoveRanges(m_packedTriangles, m_freeMeshes.ConvertAll(x => x.trisRange));

            for (int i = 0; i < m_surfaceMeshInfoList.Length; i++)
            {
                var sumi = m_surfaceMeshInfoList[i];
                var original = sumi;
                for (int j = 0; j < m_freeMeshes.Count; j++)
                {
                    var fm = m_freeMeshes[j];
                    // Comparing against the unshifted start in original keeps earlier subtractions
                    // from changing which freed blocks count as lying before this mesh.
                    if (fm.vertRange.start < original.vertRange.start) { sumi.vertRange.start -= fm.vertRange.length; }
                    if (fm.trisRange.start < original.trisRange.start) { sumi.trisRange.start -= fm.trisRange.length; }
                }

                m_surfaceMeshInfoList[i] = sumi;
            }

            m_freeMeshes.Clear();
        }

        // Runs even when nothing was freed, so FreeUnusedMemory always trims spare capacity.
        CompactNativeList(m_surfaceMaterialInfoList);
        CompactNativeList(m_surfaceMeshInfoList);
        CompactNativeList(m_surfaceTransformList);
    }

    /// <summary>
    /// Sums the bytes in use (length, not capacity) of the three packed buffers and logs the total
    /// in megabytes.
    /// </summary>
    private void LogMemUsage()
    {
        unsafe
        {
            long total = 0;

            total += m_packedVertices.Length * UnsafeUtility.SizeOf<float3>();
            total += m_packedNormals.Length * UnsafeUtility.SizeOf<float3>();
            total += m_packedTriangles.Length * UnsafeUtility.SizeOf<int>();

            var size = total / 1024f / 1024f;
            Debug.Log($"PELVALIXSurfaceManager: total {size} mb, vertices {m_packedVertices.Length}, triangles {m_packedTriangles.Length}");
        }
    }

    /// <summary>
    /// Shrinks capacity to the current length, but never below one element.
    /// </summary>
    private void CompactNativeList<T>(NativeList<T> list) where T : unmanaged
    {
        list.Capacity = Mathf.Max(1, list.Length);
    }

    /// <summary>
    /// Removes non-overlapping ranges in place, sorting the caller's ranges list. Working from the
    /// highest start down, each MemMove shifts only data after the current range, so the starts of
    /// ranges still pending stay valid. Example: length 10, ranges (start 2, length 3) and (start
    /// 6, length 2): removing 6..7 moves elements 8..9 down to length 8, then removing 2..4 moves
    /// elements 5..7 down to length 5.
    /// </summary>
    internal static unsafe void RemoveRanges<T>(NativeList<T> list, List<RangeInt> ranges) where T : unmanaged
    {
        var length = list.Length;
        var listPtr = (byte*)list.GetUnsafePtr();
        var typeSize = UnsafeUtility.SizeOf<T>();

        ranges.Sort((x, y) => y.start.CompareTo(x.start));

        for (int i = 0, count = ranges.Count; i < count; i++)
        {
            var range = ranges[i];

            UnsafeUtility.MemMove(listPtr + range.start * typeSize, listPtr + range.end * typeSize, (length - range.end) * typeSize);
            length -= range.length;
        }

        list.ResizeUninitialized(length);
        list.Capacity = Mathf.Max(1, length);
    }

    /// <summary>
    /// Smooth must run before SetupMaterial: Smooth looks up the mesh by the surface id in
    /// userdata, and SetupMaterial then replaces userdata with the template id. The smoothing job
    /// is skipped when no meshed surface is registered.
    /// </summary>
    private JobHandle ScheduleJobsInternal(NativeArray<RaycastResult> results, NativeArray<RaycastHit> hits, int length, int innerloopBatchCount, JobHandle depends = default)
    {
        if (m_surfaceIdToMeshInfoIndex.Count() != 0)
        {
            depends = new Jobs.Smooth
            {
                hits = hits,
                results = results,
                idToMeshInfoIndex = m_surfaceIdToMeshInfoIndex,
                meshInfo = m_surfaceMeshInfoList,
                transforms = m_surfaceTransformList,
                vertices = m_packedVertices,
                normals = m_packedNormals,
                tris = m_packedTriangles
            }.Schedule(length, innerloopBatchCount, depends);
        }

        depends = new Jobs.SetupMaterial
        {
            results = results,
            surfaceIdToMaterialInfoIndex = m_surfaceIdToMaterialInfoIndex,
            surfaceMaterialInfo = m_surfaceMaterialInfoList
        }.Schedule(length, innerloopBatchCount, depends);

        return depends;
    }

    /// <summary>
    /// Draws, for one frame, each triangle of the stored mesh in world space in green and its
    /// vertex normals in red. Each triangle also gets a magenta line from its flat centroid to the
    /// smoothed point, with the smoothed normal in red; a surface without a stored mesh draws
    /// nothing.
    /// </summary>
    private void VisualizeSurfaceInternal(PELVALIXSurface surface)
    {
        if (m_surfaceIdToMeshInfoIndex.TryGetValue(surface.id, out var idx))
        {
            var meshInfo = m_surfaceMeshInfoList[idx];
            var transform = m_surfaceTransformList[idx];

            var vertices = m_packedVertices.AsArray().Slice(meshInfo.vertRange.start, meshInfo.vertRange.length);
            var normals = m_packedNormals.AsArray().Slice(meshInfo.vertRange.start, meshInfo.vertRange.length);
            var triangles = m_packedTriangles.AsArray().Slice(meshInfo.trisRange.start, meshInfo.trisRange.length);

            var trisCount = triangles.Length / 3;
            for (int i = 0; i < trisCount; i++)
            {
                var idx0 = triangles[i * 3];
                var idx1 = triangles[i * 3 + 1];
                var idx2 = triangles[i * 3 + 2];

                var v0 = math.transform(transform, vertices[idx0]);
                var v1 = math.transform(transform, vertices[idx1]);
                var v2 = math.transform(transform, vertices[idx2]);

                Debug.DrawLine(v0, v1, Color.green);
                Debug.DrawLine(v1, v2, Color.green);
                Debug.DrawLine(v2, v0, Color.green);

                var n0 = math.rotate(transform, normals[idx0]);
                var n1 = math.rotate(transform, normals[idx1]);
                var n2 = math.rotate(transform, normals[idx2]);

                Debug.DrawLine(v0, v0 + n0, Color.red);
                Debug.DrawLine(v1, v1 + n1, Color.red);
                Debug.DrawLine(v2, v2 + n2, Color.red);

                {
                    // Equal weights of one third; multiplying the vertex sum by them gives the
                    // centroid.
                    var baryCoord = math.float3(0.33333334f);
                    var flatPos = (v0 + v1 + v2) * baryCoord;
                    var result = Eval(v0, v1, v2, n0, n1, n2, baryCoord);

                    Debug.DrawLine(flatPos, result.c0, Color.magenta);
                    Debug.DrawLine(result.c0, result.c0 + result.c1, Color.red);
                }
            }
        }
    }

    /// <summary>
    /// Evaluates a curved triangle through v0, v1, v2 with normals n0, n1, n2 at weights x, y, z,
    /// returning position in c0 and unit normal in c1. It takes the point prec on edge v1-v2 that
    /// lies on the line from v0 through the flat point, evaluates the edge curve there to get v3,
    /// then the curve from v0 to v3. Example with all weights one third: prec is the edge midpoint,
    /// p is 0.5, and gamma is 2/3 because the centroid lies two thirds along the median.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float3x2 Eval(float3 v0, float3 v1, float3 v2, float3 n0, float3 n1, float3 n2, float3 baryCoord)
    {
        var flatPos = v0 + (v1 - v0) * baryCoord.y + (v2 - v0) * baryCoord.z;
        // A negative weight is handled by extrapolating the curve from v0 toward v1 to parameter
        // -1, which roughly mirrors v1 across v0, and using the positive weight against that
        // vertex; for straight edges the flat point stays the same.
        if (baryCoord.y < 0.0f)
        {
            v1 = EvalBezierN(v0, v1, n0, n1, -1.0f);
            n1 = EvalBezierN(n0, n1, n0, n1, -1.0f);
            n1 = math.normalizesafe(n1, math.up());
            baryCoord.y = -baryCoord.y;
        }
        if (baryCoord.z < 0.0f)
        {
            v2 = EvalBezierN(v0, v2, n0, n2, -1.0f);
            n2 = EvalBezierN(n0, n2, n0, n2, -1.0f);
            n2 = math.normalizesafe(n2, math.up());
            baryCoord.z = -baryCoord.z;
        }

        var pos = v0;
        var normal = n0;

        var weightSum = baryCoord.y + baryCoord.z;
        // When y + z is near zero the point is at v0, and v0 with n0 is returned uncurved.
        if (math.abs(weightSum) > math.FLT_MIN_NORMAL)
        {
            var prcp = math.rcp(weightSum);
            var prec = v0 + (v1 - v0) * (prcp * baryCoord.y) + (v2 - v0) * (prcp * baryCoord.z);

            var v12D = math.distance(v1, v2);
            var v0PrecD = math.distance(v0, prec);
            // The select guards yield 0 instead of dividing by zero for a degenerate edge or when
            // prec coincides with v0.
            var p = math.distance(prec, v1) * math.select(0.0f, math.rcp(v12D), v12D > math.FLT_MIN_NORMAL);
            var gamma = math.distance(flatPos, v0) * math.select(0.0f, math.rcp(v0PrecD), v0PrecD > math.FLT_MIN_NORMAL);

            var v3 = EvalBezierN(v1, v2, n1, n2, p);
            var n3 = EvalBezierN(n1, n2, n1, n2, p);
            n3 = math.normalizesafe(n3, math.up());

            pos = EvalBezierN(v0, v3, n0, n3, gamma);
            normal = EvalBezierN(n0, n3, n0, n3, gamma);
            normal = math.normalizesafe(normal, math.up());
        }

        return math.float3x2(pos, normal);
    }

    /// <summary>
    /// Cubic Bézier from v0 at p = 0 to v1 at p = 1. For unit normals, h01 and h10 are three times
    /// the inner control points, each being the point one third along the edge from its end,
    /// projected onto the plane through that end with the end's normal.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static float3 EvalBezierN(float3 v0, float3 v1, float3 n0, float3 n1, float p)
    {
        var o = 1.0f - p;
        var h01 = v0 * 2.0f + v1 - n0 * math.dot(v1 - v0, n0);
        var h10 = v1 * 2.0f + v0 - n1 * math.dot(v0 - v1, n1);
        return v0 * (o * o * o) + v1 * (p * p * p) + h01 * (o * o * p) + h10 * (o * p * p);
    }

    internal static class Jobs
    {
        [BurstCompile]
        internal struct ResetNormals : IJobParallelFor
        {
            [WriteOnly]
            public NativeArray<float3> normals;

            public void Execute(int index)
            {
                normals[index] = math.float3(0.0f, 0.0f, 0.0f);
            }
        }

        [BurstCompile]
        internal struct NormalizeNormals : IJobParallelFor
        {
            public NativeArray<float3> normals;

            public void Execute(int index)
            {
                normals[index] = math.normalize(normals[index]);
            }
        }

        /// <summary>
        /// Sums each triangle's face normal into its three vertices; the disabled safety checks
        /// allow several triangles to add into the same vertex entry.
        /// </summary>
        [BurstCompile]
        internal struct AddTriangleNormalToNormals : IJobParallelFor
        {
            [ReadOnly]
            [NativeDisableContainerSafetyRestriction]
            public NativeArray<int> triangles;

            [ReadOnly]
            [NativeDisableContainerSafetyRestriction]
            public NativeArray<float3> vertices;

            [NativeDisableContainerSafetyRestriction]
            public NativeArray<float3> normals;

            public void Execute(int index)
            {
                var idx0 = triangles[index * 3];
                var idx1 = triangles[index * 3 + 1];
                var idx2 = triangles[index * 3 + 2];

                var v0 = vertices[idx0];
                var v1 = vertices[idx1];
                var v2 = vertices[idx2];

                var e0 = v1 - v0;
                var e1 = v2 - v0;
                // The cross product stays unnormalized: its length is twice the triangle's area,
                // so larger faces weigh more in the vertex normal, and the winding order sets its
                // direction.
                var normal = math.cross(e0, e1);

                normals[idx0] += normal;
                normals[idx1] += normal;
                normals[idx2] += normal;
            }
        }

        /// <summary>
        /// Replaces each result's userdata, a surface id on entry, with that surface's template id
        /// and sets its material; results with an unregistered id are written back unchanged.
        /// </summary>
        [BurstCompile]
        internal struct SetupMaterial : IJobParallelFor
        {
            [ReadOnly]
            public NativeHashMap<int, int> surfaceIdToMaterialInfoIndex;

            [ReadOnly]
            public NativeList<SurfaceMaterialInfo> surfaceMaterialInfo;

            [NativeDisableContainerSafetyRestriction]
            public NativeArray<RaycastResult> results;

            public void Execute(int index)
            {
                var result = results[index];
                var id = result.userdata;

                if (surfaceIdToMaterialInfoIndex.TryGetValue(id, out var idx))
                {
                    result.material = surfaceMaterialInfo[idx].material;
                    result.userdata = surfaceMaterialInfo[idx].templateID;
                }

                results[index] = result;
            }
        }

        /// <summary>
        /// For hits on a surface with a stored mesh, replaces the hit point and normal with the
        /// curved-triangle evaluation, using the triangle index and barycentric coordinate of the
        /// matching RaycastHit; other results are left untouched.
        /// </summary>
        [BurstCompile]
        internal struct Smooth : IJobParallelFor
        {
            [ReadOnly]
            public NativeHashMap<int, int> idToMeshInfoIndex;

            [ReadOnly]
            public NativeList<SurfaceMeshInfo> meshInfo;

            [ReadOnly]
            public NativeList<float4x4> transforms;

            [ReadOnly]
            public NativeList<float3> vertices;

            [ReadOnly]
            public NativeList<float3> normals;

            [ReadOnly]
            public NativeList<int> tris;

            [ReadOnly]
            public NativeArray<RaycastHit> hits;

            [NativeDisableContainerSafetyRestriction]
            public NativeArray<RaycastResult> results;

            public void Execute(int index)
            {
                var result = results[index];
                var id = result.userdata;

                if (idToMeshInfoIndex.TryGetValue(id, out var idx))
                {
                    var vertRange = meshInfo[idx].vertRange;
                    var trisRange = meshInfo[idx].trisRange;

                    // An empty vertex block has no geometry to index, so the result keeps its
                    // unsmoothed values.
                    if (vertRange.length != 0)
                    {
                        // The hit's triangle index is relative to the mesh, so it is offset into
                        // this mesh's index block, and each index read there is offset into the
                        // vertex block.
                        var triStart = trisRange.start + hits[index].triangleIndex * 3;
                        var idx0 = vertRange.start + tris[triStart];
                        var idx1 = vertRange.start + tris[triStart + 1];
                        var idx2 = vertRange.start + tris[triStart + 2];

                        var smoothed = Eval(vertices[idx0], vertices[idx1], vertices[idx2], normals[idx0], normals[idx1], normals[idx2], hits[index].barycentricCoordinate);

                        // The local-space result is mapped to world space with the matrix recorded
                        // at registration; the normal is only rotated, not translated.
                        result.target = math.transform(transforms[idx], smoothed.c0);
                        result.normal = math.rotate(transforms[idx], smoothed.c1);

                        results[index] = result;
                    }
                }
            }
        }
    }
}
