// The start: does the part of Unity (loading a scene, the editor's gizmo call, quitting) and of the
// vehicle simulator (casting wheel rays) through the stand-ins of stubs/, and prints what each job gives.
using System;
using System.Linq;
using PelvaLix;
using Unity.Collections;
using UnityEngine;

public static class Program
{
    public static void Main()
    {
        var kerbTemplate = KerbTemplate();
        // The kerb template is handed to the manager before any surface exists, and the loop below
        // prints the index the manager reports for each template it returns.
        PELVALIXSurfaceManager.InitTemplates(new[] { kerbTemplate });
        foreach (var template in PELVALIXSurfaceManager.GetAllTemplates())
        {
            Console.WriteLine($"template {template.name}: IndexOf {PELVALIXSurfaceManager.IndexOf(template)}");
        }

        // The road has no template object, only the name Asphalt. Kerb 1 gives both a template
        // object and a name that no template made here carries. Kerbs 2 and 3 pass a null name.
        // The loop below prints which template and index each surface ends up with.
        MakeSurface("Road", new Vector3(0f, 0f, 0f), QuadMesh(), null, "Asphalt");
        var kerbs = new[]
        {
            MakeSurface("Kerb 1", new Vector3(3f, 0f, 0f), KerbMesh(), kerbTemplate, "NoSuchTemplate"),
            MakeSurface("Kerb 2", new Vector3(5f, 0f, 0f), KerbMesh(), kerbTemplate, null),
            MakeSurface("Kerb 3", new Vector3(7f, 0f, 0f), KerbMesh(), kerbTemplate, null)
        };
        foreach (var surface in PELVALIXSurfaceManager.GetSceneSurfaces())
        {
            // A collider can have no physic material; the null-conditional then makes the name
            // print as "none".
            var physicMaterial = surface.GetComponent<Collider>().material;
            Console.WriteLine($"surface {surface.gameObject.name}: template {surface.template.name}, templateIndex {surface.templateIndex}, " +
                $"physic material {physicMaterial?.name ?? "none"}, friction {surface.pelvalixMaterial.GetNative().friction}");
        }

        Console.WriteLine($"scene surfaces: {PELVALIXSurfaceManager.GetSceneSurfaces().Count}, scene templates: " +
            string.Join(", ", PELVALIXSurfaceManager.GetSceneTemplates().Select(template => template.name)));

        // Downwards: onto the road, onto the last kerb away from its vertices, and onto nothing.
        var origins = new[] { new Vector3(0.2f, 5f, 0.3f), new Vector3(6.6f, 5f, 0.3f), new Vector3(20f, 5f, 0f) };
        // The second origin lies over Kerb 3, which is centred at x = 7, so in the mesh it is at x
        // = -0.4, z = 0.3. Seen from above, that point falls inside triangle 4, 0, 1, whose plane
        // rises from 0 at x = -1 to 0.5 at the raised vertex. Its height there is 0.5 * 0.6 / 1.5
        // = 0.2, so the ray meets the mesh 4.8 below its start, within the reach of 10 set in
        // CastRays.
        var results = CastRays(origins);
        Print("road ray", results[0]);
        Print("kerb ray", results[1]);
        Print("empty ray", results[2]);

        // Kerbs 1 and 2 are deactivated while Kerb 3, which has the same template, stays active.
        // FreeUnusedMemory therefore runs while that template is still in use, and the next cast
        // shows whether Kerb 3 still gives the same point and normal.
        kerbs[0].gameObject.SetActive(false);
        kerbs[1].gameObject.SetActive(false);
        PELVALIXSurfaceManager.FreeUnusedMemory();
        var again = CastRays(origins[1])[0];
        Print("kerb ray after FreeUnusedMemory", again);
        Console.WriteLine($"same as before: {again.target.Equals(results[1].target) && again.normal.Equals(results[1].normal)}");

        // SendMessage calls OnDrawGizmosSelected by name on the object's components, after
        // visualize has been switched on.
        kerbs[2].visualize = true;
        kerbs[2].gameObject.SendMessage("OnDrawGizmosSelected");

        Application.Quit();
        ((IDisposable)Simulator.defaultRayTracer).Dispose();
        Console.WriteLine($"after quit: IndexOf(Kerb) {PELVALIXSurfaceManager.IndexOf(kerbTemplate)}");
        Console.WriteLine($"after quit: Get(\"Asphalt\") {(PELVALIXSurfaceManager.Get("Asphalt") == null ? "null" : "found")}");
    }

    public static PELVALIXSurfaceTemplate KerbTemplate()
    {
        // ScriptableObjects are made through CreateInstance, not with new.
        var template = ScriptableObject.CreateInstance<PELVALIXSurfaceTemplate>();
        template.name = "Kerb";
        template.allowMeshSmooth = true;
        template.pelvalixPhysicMaterial = new PELVALIXPhysicMaterialProperties { friction = 0.8f, rollFriction = 0.02f };
        return template;
    }

    /// <summary>
    /// As Unity loads a scene object: inactive while its fields are set, then activated.
    /// </summary>
    public static PELVALIXSurface MakeSurface(string name, Vector3 position, Mesh mesh, PELVALIXSurfaceTemplate template, string templateName)
    {
        var gameObject = new GameObject(name);
        gameObject.SetActive(false);
        gameObject.transform.position = position;
        gameObject.AddComponent<MeshCollider>().sharedMesh = mesh;
        var surface = gameObject.AddComponent<PELVALIXSurface>();
        surface.template = template;
        surface.templateName = templateName;
        gameObject.SetActive(true);
        return surface;
    }

    public static Mesh QuadMesh()
    {
        var vertices = new[] { new Vector3(-1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f), new Vector3(1f, 0f, -1f) };
        // With this winding the triangle normal points up: for triangle 0, 1, 2, e1 = (0, 0, 2),
        // e2 = (2, 0, 2) and cross(e1, e2) = (0, 4, 0).
        return new Mesh { vertices = vertices, triangles = new[] { 0, 1, 2, 0, 2, 3 } };
    }

    /// <summary>
    /// A 2 x 2 square whose fifth vertex is raised off the centre, so that its triangles differ in area.
    /// </summary>
    public static Mesh KerbMesh()
    {
        // The raised vertex sits at x = 0.5, so seen from above the triangles on the x = -1 and x
        // = 1 sides cover 1.5 and 0.5. The two on the z sides cover 1 each.
        var vertices = new[] { new Vector3(-1f, 0f, -1f), new Vector3(-1f, 0f, 1f), new Vector3(1f, 0f, 1f), new Vector3(1f, 0f, -1f), new Vector3(0.5f, 0.5f, 0f) };
        return new Mesh { vertices = vertices, triangles = new[] { 4, 0, 1, 4, 1, 2, 4, 2, 3, 4, 3, 0 } };
    }

    /// <summary>
    /// Casts rays straight down as the simulator casts its wheel rays: PrepareRayTrace, then BatchedRayTrace.
    /// </summary>
    public static RaycastResult[] CastRays(params Vector3[] origins)
    {
        var tracer = Simulator.defaultRayTracer;
        // All four arrays are short-lived job data, and each is disposed below once the results
        // have been copied out.
        var originArray = new NativeArray<Vector3>(origins, Allocator.TempJob);
        var directions = new NativeArray<Vector3>(origins.Length, Allocator.TempJob);
        var maxDistances = new NativeArray<float>(origins.Length, Allocator.TempJob);
        var results = new NativeArray<RaycastResult>(origins.Length, Allocator.TempJob);
        for (int i = 0; i < origins.Length; i++)
        {
            // From a start at y = 5, a ray straight down reaches as low as y = -5.
            directions[i] = new Vector3(0f, -1f, 0f);
            maxDistances[i] = 10f;
        }

        // The three default arrays are not created (IsCreated is false), and the counts given are
        // 1 and the number of rays. The returned handle becomes the trace's dependency, so the
        // trace is ordered after this step.
        var handle = tracer.PrepareRayTrace(default, default, default, 1, origins.Length, default);
        // ~0 sets every bit of the layer mask. Complete waits for the job, so the results are
        // filled before they are read.
        tracer.BatchedRayTrace(originArray, directions, maxDistances, results, origins.Length, ~0, handle).Complete();
        // ToArray copies into a managed array, so the returned values stay valid after the native
        // arrays are freed.
        var array = results.ToArray();
        originArray.Dispose();
        directions.Dispose();
        maxDistances.Dispose();
        results.Dispose();
        return array;
    }

    private static void Print(string label, RaycastResult result)
    {
        Console.WriteLine($"{label}: noHit {result.noHit}, point {result.target}, normal {result.normal}, friction {result.material.friction}, userdata {result.userdata}");
    }
}
