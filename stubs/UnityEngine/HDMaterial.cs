// Stand-in for HDRP, the renderer (UnityEngine.Rendering.HighDefinition): a plain stand-in. With no
// renderer here there are no shader keywords or passes to bring in line with a material.
namespace UnityEngine.Rendering.HighDefinition
{
    public static class HDMaterial
    {
        public static bool ValidateMaterial(Material material) => material != null;
    }
}
