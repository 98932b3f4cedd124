/*
 * These tests drive the static surface manager through the example program's helpers, which build
 * surface objects, meshes and templates and cast wheel rays. Templates reach the manager once, as
 * the assembly loads, and every test shares that same manager, so tests run one at a time. Each
 * test records the surfaces it makes, and Dispose deactivates them so the next test starts with an
 * empty scene. Results are read back through the manager's lookups, wheel rays, reflection on its
 * packed vertex list, and gizmo lines captured from console output.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using PelvaLix;
using Unity.Collections;
using Unity.Mathematics;
using UnityEngine;
using Xunit;

// The manager is one static singleton, so the tests take turns.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

public sealed class SurfaceTests : IDisposable
{
    /// <summary>
    /// Surfaces made by the current test; Dispose walks this list.
    /// </summary>
    private readonly List<PELVALIXSurface> m_surfaces = new List<PELVALIXSurface>();

    /// <summary>
    /// Each read looks the template up by name; the tests compare these results with Assert.Same,
    /// so repeated lookups must return the same instance.
    /// </summary>
    private static PELVALIXSurfaceTemplate asphalt
    {
        get { return PELVALIXSurfaceManager.Get("Asphalt"); }
    }

    private static PELVALIXSurfaceTemplate kerb
    {
        get { return PELVALIXSurfaceManager.Get("Kerb"); }
    }

    /// <summary>
    /// InitTemplates counts only before the manager's first use, so the Kerb template is handed
    /// over as this assembly loads, as the example does at its start.
    /// </summary>
    [ModuleInitializer]
    internal static void HandOverTemplates()
    {
        PELVALIXSurfaceManager.InitTemplates(new[] { Program.KerbTemplate() });
    }

    /// <summary>
    /// Unloads the test's scene: every surface unregisters, which also empties the packed meshes.
    /// </summary>
    public void Dispose()
    {
        foreach (var surface in m_surfaces)
        {
            surface.gameObject.SetActive(false);
        }
    }

    /// <summary>
    /// templateName defaults to null, and the surface then keeps the template passed in.
    /// </summary>
    private PELVALIXSurface Make(float x, Mesh mesh, PELVALIXSurfaceTemplate template, string templateName = null)
    {
        var surface = Program.MakeSurface("Surface", new Vector3(x, 0f, 0f), mesh, template, templateName);
        m_surfaces.Add(surface);
        return surface;
    }

    private static RaycastResult Ray(float x, float z)
    {
        // The ray starts at height 5 above (x, z), and only the first of the results is returned.
        return Program.CastRays(new Vector3(x, 5f, z))[0];
    }

    /// <summary>
    /// Each component is compared within 1e-4, because normalized normals carry float rounding.
    /// </summary>
    private static void AssertVector(float3 expected, float3 actual)
    {
        Assert.Equal(expected.x, actual.x, 1e-4);
        Assert.Equal(expected.y, actual.y, 1e-4);
        Assert.Equal(expected.z, actual.z, 1e-4);
    }

    [Fact]
    public void SurfaceTakesTemplateFoundByNameAndItsMaterials()
    {
        // The name Asphalt wins over the serialized Kerb template, so the road takes Asphalt's
        // physic material and a new material component.
        var road = Make(0f, Program.QuadMesh(), kerb, "Asphalt");
        Assert.Same(asphalt, road.template);
        Assert.Same(asphalt.unityPhysicMaterial, road.GetComponent<Collider>().material);
        Assert.IsType<PELVALIXMaterial>(road.pelvalixMaterial);
        Assert.Equal(asphalt.pelvalixPhysicMaterial.rollFriction, road.pelvalixMaterial.GetNative().rollFriction);
        Assert.Equal(0, road.pelvalixMaterial.userData);

        // An unknown name keeps the serialized template, and a template without a physic material
        // leaves the collider's own; a second update reuses the material component.
        var curb = Make(3f, Program.KerbMesh(), kerb, "NoSuchTemplate");
        // The collider gets its own material before the second update, so the test can check that
        // the Kerb template leaves it in place.
        var ownMaterial = new PhysicMaterial();
        curb.GetComponent<Collider>().material = ownMaterial;
        var material = curb.pelvalixMaterial;
        curb.UpdateTemplate();
        Assert.Same(kerb, curb.template);
        Assert.Same(ownMaterial, curb.GetComponent<Collider>().material);
        Assert.Same(material, curb.pelvalixMaterial);
        Assert.Equal(0.8f, material.GetNative().friction);
        Assert.Equal(1, material.userData);
    }

    [Fact]
    public void MaterialOnTheObjectIsKept()
    {
        var gameObject = new GameObject("Own material");
        gameObject.SetActive(false);
        gameObject.AddComponent<MeshCollider>().sharedMesh = Program.QuadMesh();
        var own = gameObject.AddComponent<PelvaLix.Material>();
        var surface = gameObject.AddComponent<PELVALIXSurface>();
        surface.templateName = "Asphalt";
        gameObject.SetActive(true);
        m_surfaces.Add(surface);

        Assert.Same(own, surface.pelvalixMaterial);
        Assert.Null(gameObject.GetComponent<PELVALIXMaterial>());
        // The material already on the object is reused rather than replaced, and it is still given
        // the template's friction.
        Assert.Equal(asphalt.pelvalixPhysicMaterial.friction, own.GetNative().friction);
    }

    [Fact]
    public void TemplatesComeFromResourcesThenInitTemplates()
    {
        var all = PELVALIXSurfaceManager.GetAllTemplates();
        Assert.Equal(new[] { "Asphalt", "Kerb" }, all.Select(template => template.name));
        Assert.Equal(2, PELVALIXSurfaceManager.allTemplatesCount);
        Assert.Equal(1.0f, asphalt.pelvalixPhysicMaterial.friction);
        for (int i = 0; i < all.Count; i++)
        {
            // Lookup by index, lookup by name and IndexOf must agree for every template.
            Assert.Same(all[i], PELVALIXSurfaceManager.Get(i));
            Assert.Same(all[i], PELVALIXSurfaceManager.Get(all[i].name));
            Assert.Equal(i, PELVALIXSurfaceManager.IndexOf(all[i]));
        }

        Assert.Null(PELVALIXSurfaceManager.Get("NoSuchTemplate"));
        // Indices -1 and Count lie on each side of the valid range, and both give null instead of
        // throwing.
        Assert.Null(PELVALIXSurfaceManager.Get(-1));
        Assert.Null(PELVALIXSurfaceManager.Get(all.Count));
    }

    [Fact]
    public void SceneListsFollowEnabledSurfaces()
    {
        var first = Make(0f, Program.KerbMesh(), kerb);
        var road = Make(3f, Program.QuadMesh(), asphalt);
        var second = Make(6f, Program.KerbMesh(), kerb);
        Assert.Equal(new[] { first, road, second }, PELVALIXSurfaceManager.GetSceneSurfaces());
        Assert.Equal(new[] { kerb, asphalt }, PELVALIXSurfaceManager.GetSceneTemplates());

        // A template leaves the scene with its last surface.
        first.gameObject.SetActive(false);
        Assert.Equal(new[] { kerb, asphalt }, PELVALIXSurfaceManager.GetSceneTemplates());
        // With both kerb surfaces gone, Kerb drops out of the scene templates, while road keeps
        // Asphalt listed.
        second.gameObject.SetActive(false);
        Assert.Equal(new[] { road }, PELVALIXSurfaceManager.GetSceneSurfaces());
        Assert.Equal(new[] { asphalt }, PELVALIXSurfaceManager.GetSceneTemplates());
    }

    [Fact]
    public void UnregisteringKeepsOtherSurfacesEntries()
    {
        var first = Make(0f, Program.KerbMesh(), kerb);
        Make(3f, Program.QuadMesh(), asphalt);
        Make(6f, Program.KerbMesh(), kerb);
        // This result is taken before the removal, so the test can show that the moved entries
        // give the same point and normal afterwards.
        var smoothed = Ray(5.6f, 0.3f);

        // The last surface's material and mesh entries are swapped into the first one's place.
        first.gameObject.SetActive(false);
        var road = Ray(3.2f, 0.3f);
        // The road still reads Asphalt's entries (userdata 0, friction 1.0), so the move did not
        // overwrite them.
        Assert.Equal(0, road.userdata);
        Assert.Equal(1.0f, road.material.friction);
        var again = Ray(5.6f, 0.3f);
        Assert.Equal(1, again.userdata);
        Assert.Equal(0.8f, again.material.friction);
        Assert.Equal(smoothed.target, again.target);
        Assert.Equal(smoothed.normal, again.normal);
    }

    [Fact]
    public void SmoothedMeshIsPackedWithAreaWeightedNormals()
    {
        Make(7f, Program.KerbMesh(), kerb);

        // The corner is shared by two triangles of unequal area, whose unnormalized face normals
        // are (-1, 3, 0) and (0, 2, -1).
        var corner = Ray(6f, -1f);
        AssertVector(new float3(6f, 0f, -1f), corner.target);
        // Each face normal is the triangle's edge cross product, whose length is twice its area,
        // so summing them weights by area: (-1, 3, 0) + (0, 2, -1) = (-1, 5, -1), then normalized.
        AssertVector(math.normalize(new float3(-1f, 5f, -1f)), corner.normal);
    }

    [Fact]
    public void WheelRaysGiveHitSurfaceMaterialAndSmoothedPoint()
    {
        Make(0f, Program.QuadMesh(), null, "Asphalt");
        Make(7f, Program.KerbMesh(), kerb);
        // Once surfaces exist, the simulator's default tracer is the surface ray tracer.
        Assert.IsType<PELVALIXSurfaceRayTracer>(Simulator.defaultRayTracer);

        var results = Program.CastRays(new Vector3(0.2f, 5f, 0.3f), new Vector3(6.6f, 5f, 0.3f), new Vector3(20f, 5f, 0f));
        // The third ray, at x = 20, is past both surfaces and misses; the other two hit.
        Assert.Equal(new[] { 0, 0, 1 }, results.Select(result => result.noHit));
        AssertVector(new float3(0.2f, 0f, 0.3f), results[0].target);
        AssertVector(math.up(), results[0].normal);
        Assert.Equal(1.0f, results[0].material.friction);
        // The first ray lands on the flat road quad, so its point is the ray's (x, z) at height 0
        // with an up normal.
        Assert.Equal(0, results[0].userdata);
        Assert.Equal(0.8f, results[1].material.friction);
        Assert.Equal(1, results[1].userdata);

        // The flat triangle under this ray has the point (6.6, 0.2, 0.3) and the normal
        // (-1, 3, 0) / sqrt(10); the curved surface through the vertex normals lies elsewhere.
        Assert.True(math.distance(new float3(6.6f, 0.2f, 0.3f), results[1].target) > 0.05f);
        Assert.True(math.distance(math.normalize(new float3(-1f, 3f, 0f)), results[1].normal) > 0.05f);
    }

    [Fact]
    public void FreeUnusedMemoryKeepsLiveMeshesSmoothing()
    {
        var first = Make(0f, Program.KerbMesh(), kerb);
        var second = Make(3f, Program.KerbMesh(), kerb);
        Make(6f, Program.KerbMesh(), kerb);
        var before = Ray(5.6f, 0.3f);

        // Two freed slots, in rising order, before the live mesh.
        first.gameObject.SetActive(false);
        second.gameObject.SetActive(false);
        // This runs after two slots are freed, so the live mesh behind them must keep giving the
        // same smoothed point and normal.
        PELVALIXSurfaceManager.FreeUnusedMemory();
        var after = Ray(5.6f, 0.3f);
        Assert.Equal(before.target, after.target);
        Assert.Equal(before.normal, after.normal);
    }

    [Fact]
    public void EqualSizedMeshReusesFreedSlot()
    {
        var first = Make(0f, Program.KerbMesh(), kerb);
        Make(3f, Program.KerbMesh(), kerb);
        first.gameObject.SetActive(false);
        Make(7f, Program.KerbMesh(), kerb);

        // Both the singleton's instance and the packed vertex list are non-public, so they are
        // read through reflection.
        var manager = typeof(Singletone<PELVALIXSurfaceManager>).GetProperty("instance", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var packed = (NativeList<float3>)typeof(PELVALIXSurfaceManager).GetField("m_packedVertices", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
        // Ten vertices means two kerb slots of five each: the third kerb filled the slot the first
        // one freed instead of adding a third slot.
        Assert.Equal(10, packed.Length);
        AssertVector(math.normalize(new float3(-1f, 5f, -1f)), Ray(6f, -1f).normal);
    }

    [Fact]
    public void GizmoDrawsPackedMeshInWorldSpace()
    {
        var road = Make(0f, Program.QuadMesh(), asphalt);
        var curb = Make(7f, Program.KerbMesh(), kerb);
        road.visualize = true;
        curb.visualize = true;

        var lines = DrawnLines(road);
        // The road's quad writes no gizmo lines even with visualize on, while the kerb's mesh
        // does.
        Assert.Empty(lines);
        lines = DrawnLines(curb);

        // Per triangle: three green edges, three red vertex normals, the magenta centroid point
        // and its red normal.
        Assert.Equal(32, lines.Length);
        Assert.Equal(12, lines.Count(line => line.EndsWith(Color.green.ToString())));
        Assert.Equal(16, lines.Count(line => line.EndsWith(Color.red.ToString())));
        Assert.Equal(4, lines.Count(line => line.EndsWith(Color.magenta.ToString())));
        // The kerb sits at x = 7, so its local vertices (0.5, 0.5, 0) and (-1, 0, -1) are drawn
        // shifted by 7 along x.
        Assert.StartsWith($"DrawLine {new Vector3(7.5f, 0.5f, 0f)} -> {new Vector3(6f, 0f, -1f)}", lines[0]);
    }

    private static string[] DrawnLines(PELVALIXSurface surface)
    {
        // Gizmo calls are written as text to the console, so output is redirected while the
        // message runs and restored in finally, even if the call throws.
        var output = Console.Out;
        var writer = new StringWriter();
        Console.SetOut(writer);
        try
        {
            // SendMessage calls the method by name on the object's components, just as the editor
            // would call this gizmo callback.
            surface.gameObject.SendMessage("OnDrawGizmosSelected");
        }
        finally
        {
            Console.SetOut(output);
        }

        // Each drawing call is one line; empty entries, such as the one after the last line break,
        // are dropped.
        return writer.ToString().Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
    }
}
