/*
 * Applies a surface template to this object's collider. On Awake the template is looked up by name
 * through the manager, and the serialized reference is used as a fallback. Its physic material and
 * parameters are then pushed onto the collider and a material component. Enabling and disabling
 * the component registers and unregisters it with the manager.
 */
using UnityEngine;
using UnityEngine.Serialization;

[RequireComponent(typeof(Collider))]
public class PELVALIXSurface : MonoBehaviour
{
    public PelvaLix.Material pelvalixMaterial { get; private set; }

    public string templateName;

    [FormerlySerializedAs("Template")]
    public PELVALIXSurfaceTemplate template;

    // For the sake of efficiency in accessing properties of materials.
    public int templateIndex { get; private set; }

    public int id
    {
        // Uses the collider's instance ID, not this component's.
        get { return GetComponent<Collider>().GetInstanceID(); }
    }

    public void UpdateTemplate()
    {
        pelvalixMaterial = GetComponent<PelvaLix.Material>();

        // A template found by name replaces the serialized one. A null lookup keeps whatever
        // template is already assigned.
        PELVALIXSurfaceTemplate trackTemplate = PELVALIXSurfaceManager.Get(templateName);
        if (trackTemplate != null)
            template = trackTemplate;

        // Without any template nothing is applied, and templateIndex keeps its previous value.
        if (template != null)
        {
            if (template.unityPhysicMaterial != null)
            {
                GetComponent<Collider>().material = template.unityPhysicMaterial;
            }

            templateIndex = PELVALIXSurfaceManager.IndexOf(template);

            // Adds a component only when none was found, so repeated calls don't stack components.
            if (pelvalixMaterial == null)
            {
                pelvalixMaterial = gameObject.AddComponent<PELVALIXMaterial>();
            }

            pelvalixMaterial.SetParameters(
                template.pelvalixPhysicMaterial.surfaceType,
                template.pelvalixPhysicMaterial.friction,
                template.pelvalixPhysicMaterial.rollFriction,
                template.pelvalixPhysicMaterial.bumpMin,
                template.pelvalixPhysicMaterial.bumpMax,
                template.pelvalixPhysicMaterial.bumpScale,
                template.pelvalixPhysicMaterial.bump2Min,
                template.pelvalixPhysicMaterial.bump2Max,
                template.pelvalixPhysicMaterial.bump2Scale);
            pelvalixMaterial.userData = templateIndex;
        }
    }

    protected virtual void Awake()
    {
        // Awake runs before OnEnable, so the surface is set up before it registers.
        UpdateTemplate();
    }

    protected virtual void OnEnable()
    {
        PELVALIXSurfaceManager.Register(this);
    }

    protected virtual void OnDisable()
    {
        PELVALIXSurfaceManager.Unregister(this);
    }

    public bool visualize = false;
    void OnDrawGizmosSelected()
    {
        if (visualize)
        {
            PELVALIXSurfaceManager.VisualizeSurface(this);
        }
    }
}
