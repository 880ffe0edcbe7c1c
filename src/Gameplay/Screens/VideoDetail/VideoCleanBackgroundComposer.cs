/*
 * Removes two track graphics baked into a background texture. It marks every pixel of each
 * full-state image whose alpha exceeds 0.01 in one boolean mask covering the merged rectangle of
 * both bounds, grows that mask, then repaints each masked horizontal run by blending the pixels
 * just outside it. Mask indices are relative to the merged rectangle's top-left corner, so each
 * step offsets by that origin. The edited image is returned as a new texture.
 */
using System;
using Godot;

namespace MisaDex.Gameplay.Screens.VideoDetail;

internal static class VideoCleanBackgroundComposer
{
    /// <summary>
    /// Radius by which the mask grows in every direction. A value of 2 turns a single marked pixel
    /// into a 5x5 block.
    /// </summary>
    private const int MaskExpansionPixels = 2;

    public static Texture2D RemoveBakedTracks(
        Texture2D background,
        Texture2D progressFullState,
        Rect2I progressBounds,
        Texture2D volumeFullState,
        Rect2I volumeBounds)
    {
        ArgumentNullException.ThrowIfNull(background);
        ArgumentNullException.ThrowIfNull(progressFullState);
        ArgumentNullException.ThrowIfNull(volumeFullState);
        var image = background.GetImage();
        var union = progressBounds.Merge(volumeBounds);
        // The merged rectangle must lie inside the image. Otherwise the pixel reads and writes in
        // InpaintRows would land outside it.
        if (!new Rect2I(Vector2I.Zero, image.GetSize()).Encloses(union))
            throw new InvalidOperationException(
                $"Video arc cleanup bounds exceed the background: {union} / {image.GetSize()}.");

        var mask = new bool[union.Size.Y, union.Size.X];
        MarkMask(mask, union, progressFullState.GetImage(), progressBounds);
        MarkMask(mask, union, volumeFullState.GetImage(), volumeBounds);
        var expanded = ExpandMask(mask, MaskExpansionPixels);
        InpaintRows(image, union, expanded);
        return ImageTexture.CreateFromImage(image);
    }

    private static void MarkMask(
        bool[,] target,
        Rect2I union,
        Image source,
        Rect2I bounds)
    {
        // Each state image maps pixel for pixel onto its bounds. The offset then shifts it into
        // the merged mask; bounds at (10,5) inside a union at (4,5) gives an offset of (6,0).
        if (source.GetSize() != bounds.Size)
            throw new InvalidOperationException(
                $"Video arc state size {source.GetSize()} does not match {bounds.Size}.");
        var offset = bounds.Position - union.Position;
        for (var y = 0; y < source.GetHeight(); y++)
        for (var x = 0; x < source.GetWidth(); x++)
        {
            if (source.GetPixel(x, y).A <= 0.01f) continue;
            target[y + offset.Y, x + offset.X] = true;
        }
    }

    private static bool[,] ExpandMask(bool[,] source, int radius)
    {
        var height = source.GetLength(0);
        var width = source.GetLength(1);
        // Writing into a separate array keeps newly set cells from growing again within the same
        // pass.
        var result = new bool[height, width];
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            if (!source[y, x]) continue;
            for (var dy = -radius; dy <= radius; dy++)
            {
                var yy = y + dy;
                if (yy < 0 || yy >= height) continue;
                for (var dx = -radius; dx <= radius; dx++)
                {
                    var xx = x + dx;
                    if (xx < 0 || xx >= width) continue;
                    result[yy, xx] = true;
                }
            }
        }
        return result;
    }

    private static void InpaintRows(Image image, Rect2I bounds, bool[,] mask)
    {
        for (var y = 0; y < bounds.Size.Y; y++)
        {
            var x = 0;
            while (x < bounds.Size.X)
            {
                if (!mask[y, x])
                {
                    x++;
                    continue;
                }

                // Extends the run until the next cell is unmasked, so [start, end] covers every
                // consecutive masked cell.
                var start = x;
                while (x + 1 < bounds.Size.X && mask[y, x + 1]) x++;
                var end = x;
                var sourceY = bounds.Position.Y + y;
                // The neighbours are clamped to the image. A run touching the image edge therefore
                // samples its own edge pixel.
                var left = Math.Max(bounds.Position.X + start - 1, 0);
                var right = Math.Min(
                    bounds.Position.X + end + 1,
                    image.GetWidth() - 1);
                var leftColor = image.GetPixel(left, sourceY);
                var rightColor = image.GetPixel(right, sourceY);
                var count = end - start + 1;
                for (var index = 0; index < count; index++)
                {
                    // The weights run from 1/(count+1) to count/(count+1), so no pixel copies a
                    // neighbour exactly. For count 3 they are 0.25, 0.5 and 0.75.
                    var amount = (index + 1f) / (count + 1f);
                    image.SetPixel(
                        bounds.Position.X + start + index,
                        sourceY,
                        leftColor.Lerp(rightColor, amount));
                }
                // x still points at end, which is masked. Stepping past it resumes the scan after
                // the run.
                x++;
            }
        }
    }
}
