namespace EvriTro.Plugin.ElvaTo;

/// <summary>A point in world units: X east, Y north, H height (NaN when unknown).</summary>
internal record struct WorldPt(double X, double Y, double H)
{
    public static WorldPt FromMap(double ns, double ew, double h = double.NaN)
        => new(NavCoords.WorldX(ew), NavCoords.WorldY(ns), h);

    public double Ns => NavCoords.NsFromWorld(Y);
    public double Ew => NavCoords.EwFromWorld(X);

    public double FlatDistance(WorldPt o)
        => Math.Sqrt((X - o.X) * (X - o.X) + (Y - o.Y) * (Y - o.Y));

    /// <summary>The landblock holding the point, or <see cref="uint.MaxValue"/> off the map.</summary>
    public uint Landblock
    {
        get
        {
            // Landblocks are 192 units square on a 256 by 256 grid. Example: X 400, Y 100 gives x
            // 2, y 0, so 0x0200, with x in the high byte.
            int x = (int)Math.Floor(X / 192d);
            int y = (int)Math.Floor(Y / 192d);
            if (x < 0 || x > 255 || y < 0 || y > 255) return uint.MaxValue;
            return (uint)(x << 8 | y);
        }
    }
}
