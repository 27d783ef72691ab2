namespace GarroTra.WinForms.Properties;

/// <summary>
/// Stands in for the icon resource the program does not ship: a blank, fully transparent 16×16
/// icon made in code.
/// </summary>
internal static class ResourcesFallback
{
    private static Icon? _appIcon;

    public static Icon AppIcon => _appIcon ??= CreateBlankIcon();

    private static Icon CreateBlankIcon()
    {
        const int size = 16;
        const int imageBytes = size * size * 4 + size * 4;
        using var stream = new MemoryStream();
        using var writer = new BinaryWriter(stream);
        // ICONDIR with one entry, then a 32-bit BITMAPINFOHEADER whose height counts the colour
        // and mask rows together; zero bytes make every pixel transparent.
        writer.Write((short)0); writer.Write((short)1); writer.Write((short)1);
        writer.Write((byte)size); writer.Write((byte)size); writer.Write((byte)0); writer.Write((byte)0);
        writer.Write((short)1); writer.Write((short)32); writer.Write(40 + imageBytes); writer.Write(22);
        writer.Write(40); writer.Write(size); writer.Write(size * 2); writer.Write((short)1); writer.Write((short)32);
        writer.Write(0); writer.Write(imageBytes); writer.Write(0); writer.Write(0); writer.Write(0); writer.Write(0);
        writer.Write(new byte[imageBytes]);
        writer.Flush();
        return new Icon(new MemoryStream(stream.ToArray()));
    }
}
