/*
 * Builds a deterministic grayscale noise tile and exposes it as a repeating brush. It registers
 * that brush together with a solid background color in an application resource dictionary.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace GalriVo.Services;

public static class BackgroundTextureFactory
{
    private const int TileSize = 128;
    private const int GrainSeed = 42;

    public static ImageBrush CreateFineNoiseBrush()
    {
        // Four bytes per pixel in BGRA order: 128 × 128 × 4 = 65,536 bytes.
        var pixels = new byte[TileSize * TileSize * 4];
        // A fixed seed produces the same grain pattern on every call.
        var rng = new Random(GrainSeed);
        for (var i = 0; i < TileSize * TileSize; i++)
        {
            var v = (byte)rng.Next(0, 256);
            var o = i * 4;
            pixels[o] = v;
            pixels[o + 1] = v;
            pixels[o + 2] = v;
            pixels[o + 3] = 255;
        }

        var wb = new WriteableBitmap(TileSize, TileSize, 96, 96, PixelFormats.Bgra32, null);
        // Stride is 128 × 4 = 512 bytes per row.
        wb.WritePixels(new Int32Rect(0, 0, TileSize, TileSize), pixels, TileSize * 4, 0);
        // Freezing makes the bitmap immutable and usable from other threads.
        wb.Freeze();

        return new ImageBrush(wb)
        {
            TileMode = TileMode.Tile,
            Viewport = new Rect(0, 0, TileSize, TileSize),
            ViewportUnits = BrushMappingMode.Absolute,
            Stretch = Stretch.None
        };
    }

    public static void RegisterApplicationResources(ResourceDictionary resources)
    {
        resources["BgSolidBrush"] = new SolidColorBrush(Color.FromRgb(12, 42, 48));
        resources["FineNoiseBrush"] = CreateFineNoiseBrush();
    }

}
