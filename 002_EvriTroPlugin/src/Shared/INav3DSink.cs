namespace EvriTro.Plugin.Shared;

/// <summary>Where the navmesh overlay's triangles go: vertices (east, height, north) relative to the frame, colour 0xAARRGGBB.</summary>
internal interface INav3DSink
{
    void Triangle(float ax, float ay, float az, float bx, float by, float bz, float cx, float cy, float cz, uint color);
}
