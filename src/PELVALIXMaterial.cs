/// <summary>
/// The simulator material that PELVALIXSurface adds to an object without one. Its parameters come
/// from the surface's template.
/// </summary>
public class PELVALIXMaterial : PelvaLix.Material
{
}
