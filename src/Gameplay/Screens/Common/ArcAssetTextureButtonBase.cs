/*
 * Builds the normal and active textures for an arc-shaped texture button, plus its click mask.
 * PrepareTextures chooses one of two paths. If a Ring key is set, PrepareRingTextures centres both
 * artworks on the Ring canvas. If the key is empty, or loading it fails with the not-ready
 * message, PrepareLegacyTextures flood-fills a plate from a region of the shared plate image and
 * composites each artwork's glyph onto it. Either path replaces the ref arguments with new
 * ImageTextures, assigns TextureClickMask, and throws when sizes, alpha or mask coverage break its
 * checks.
 */
using System;
using System.Collections.Generic;
using MisaDex.AssetSystem.Runtime;
using Godot;
namespace MisaDex.Gameplay.Screens.Common;
/// <summary>Draws a background-free Arc glyph over one shared v10 arc plate.</summary>
public abstract partial class ArcAssetTextureButtonBase : AssetTextureButtonBase
{
    [Export] public string RingAssetKey { get; set; } = string.Empty;
    [Export] public string PlateAssetKey { get; set; } = string.Empty;
    [Export] public Rect2I PlateRegion { get; set; }
    [Export] public Rect2I GlyphRegion { get; set; }
    [Export] public Vector2I GlyphPosition { get; set; }

    protected override void PrepareTextures(ref Texture2D normal, ref Texture2D active)
    {
        // Both paths read pixels from the active artwork, so a null active state stops preparation
        // before any asset is loaded.
        if (active == null) throw new InvalidOperationException("Arc buttons require both states.");
        if (!string.IsNullOrWhiteSpace(RingAssetKey))
        {
            try
            {
            // The filter only catches the exact not-ready message for this key; any other
            // InvalidOperationException propagates, including the size and mask checks below.
            PrepareRingTextures(ref normal, ref active);
            }
            catch (InvalidOperationException ex)
                when (ex.Message == "Asset key is not ready: " + RingAssetKey)
            {
                PrepareLegacyTextures(ref normal, ref active);
            }
            // Returning here keeps the legacy path from also running after the Ring path has
            // succeeded.
            return;
        }
        PrepareLegacyTextures(ref normal, ref active);
    }

    /// <summary>Centres both states on the Ring artwork's canvas.</summary>
    private void PrepareRingTextures(ref Texture2D normal, ref Texture2D active)
    {
        using var ring = AssetRegistry.Instance.Load<Texture2D>(RingAssetKey).GetImage();
        using var defaultArt = normal.GetImage();
        using var activeArt = active.GetImage();
        if (defaultArt.GetSize() != activeArt.GetSize())
            throw new InvalidOperationException(
                "Arc default and active artwork must share a canvas: " + AssetKey);

        // The inset must be non-negative and even so that halving it gives a whole-pixel centre
        // offset: a 100x80 Ring with 90x70 art gives inset (10,10) and blits at (5,5), while an
        // inset of 9 throws.
        var inset = ring.GetSize() - activeArt.GetSize();
        if (inset.X < 0 || inset.Y < 0 || inset.X % 2 != 0 || inset.Y % 2 != 0)
            throw new InvalidOperationException(
                "Arc active artwork must fit centrally inside its Ring artwork: " + RingAssetKey);

        using var normalImage = Image.CreateEmpty(ring.GetWidth(), ring.GetHeight(), false, Image.Format.Rgba8);
        normalImage.BlitRect(defaultArt, new Rect2I(Vector2I.Zero, defaultArt.GetSize()), inset / 2);
        using var activeImage = Image.CreateEmpty(ring.GetWidth(), ring.GetHeight(), false, Image.Format.Rgba8);
        activeImage.BlitRect(activeArt, new Rect2I(Vector2I.Zero, activeArt.GetSize()), inset / 2);

        // The click mask follows the actual Ring canvas rather than cropped art.
        TextureClickMask = new Bitmap();
        TextureClickMask.CreateFromImageAlpha(ring, 0.1f);
        // At least a third of the Ring pixels must exceed 0.1 alpha, using integer division; a
        // 100x80 Ring needs 2666 set bits.
        if (TextureClickMask.GetTrueBitCount() < ring.GetWidth() * ring.GetHeight() / 3)
            throw new InvalidOperationException("Arc Ring mask is incomplete: " + RingAssetKey);

        normal = ImageTexture.CreateFromImage(normalImage);
        active = ImageTexture.CreateFromImage(activeImage);
    }

    /// <summary>Consumes saved v10 tiles when an exact Ring key is absent.</summary>
    private void PrepareLegacyTextures(ref Texture2D normal, ref Texture2D active)
    {
        using var plate = AssetRegistry.Instance.Load<Texture2D>(PlateAssetKey).GetImage();
        // This region sets the canvas size of both outputs, and its centre seeds the flood fill.
        using var sharedPlate = plate.GetRegion(PlateRegion);
        using var defaultArt = normal.GetImage();
        using var activeArt = active.GetImage();
        using var normalImage = Image.CreateEmpty(
            sharedPlate.GetWidth(), sharedPlate.GetHeight(), false, Image.Format.Rgba8);
        using var activeImage = Image.CreateEmpty(
            sharedPlate.GetWidth(), sharedPlate.GetHeight(), false, Image.Format.Rgba8);

        // Reconstruct only the contiguous plate, preserving its transparent canvas.
        var center = PlateRegion.Size / 2;
        // The fill reference is the plate's centre pixel; a pixel joins the plate when every RGB
        // channel is within 3/255 of it, and alpha is not compared.
        var fill = sharedPlate.GetPixelv(center);
        // The pixel four rows above the glyph region's top-left corner is read as plate colour
        // from both artworks here and again in CompositeGlyph.
        var activeFill = activeArt.GetPixel(
            GlyphRegion.Position.X, GlyphRegion.Position.Y - 4);
        // V10 saves the default plate translucently.
        var defaultFill = defaultArt.GetPixel(
            GlyphRegion.Position.X, GlyphRegion.Position.Y - 4);
        // Alpha must be strictly between 0 and 1, because CompositeGlyph divides by one minus this
        // alpha when unmixing the default glyph.
        if (defaultFill.A <= 0f || defaultFill.A >= 1f)
            throw new InvalidOperationException("Arc glyph extraction requires the translucent v10 default plate.");
        var pending = new Queue<Vector2I>();
        var visited = new HashSet<Vector2I>();
        pending.Enqueue(center);
        while (pending.TryDequeue(out var pixel))
        {
            // Out-of-bounds pixels and pixels queued more than once are dropped here, before any
            // colour test.
            if (pixel.X < 0 || pixel.Y < 0 || pixel.X >= sharedPlate.GetWidth()
                || pixel.Y >= sharedPlate.GetHeight() || !visited.Add(pixel)) continue;
            var current = sharedPlate.GetPixelv(pixel);
            if (ColorDistance(current, fill) > 3f / 255f) continue;
            normalImage.SetPixelv(pixel, current);
            // The active canvas takes the flat active plate colour over the same shape, while the
            // normal canvas keeps the original plate pixel.
            activeImage.SetPixelv(pixel, activeFill);
            pending.Enqueue(pixel + Vector2I.Left);
            pending.Enqueue(pixel + Vector2I.Right);
            pending.Enqueue(pixel + Vector2I.Up);
            pending.Enqueue(pixel + Vector2I.Down);
        }

        // The click mask follows the reconstructed plate only.
        TextureClickMask = new Bitmap();
        // Pixels the fill never reached stay fully transparent, so only the reconstructed plate
        // counts toward the mask.
        TextureClickMask.CreateFromImageAlpha(normalImage, 0.1f);
        if (TextureClickMask.GetTrueBitCount() < sharedPlate.GetWidth() * sharedPlate.GetHeight() / 3)
            throw new InvalidOperationException("Arc plate mask is incomplete; check the background region.");

        // Compositing must follow the fill, because CompositeGlyph skips target pixels whose alpha
        // is zero.
        CompositeGlyph(normalImage, defaultArt, false);
        CompositeGlyph(activeImage, activeArt, true);
        normal = ImageTexture.CreateFromImage(normalImage);
        active = ImageTexture.CreateFromImage(activeImage);
    }

    private void CompositeGlyph(Image target, Image source, bool active)
    {
        var background = source.GetPixel(
            GlyphRegion.Position.X, GlyphRegion.Position.Y - 4);
        for (var y = 0; y < GlyphRegion.Size.Y; y++)
        for (var x = 0; x < GlyphRegion.Size.X; x++)
        {
            var color = source.GetPixel(
                GlyphRegion.Position.X + x, GlyphRegion.Position.Y + y);
            var targetPixel = GlyphPosition + new Vector2I(x, y);
            if (targetPixel.X < 0 || targetPixel.Y < 0
                || targetPixel.X >= target.GetWidth() || targetPixel.Y >= target.GetHeight()
                || target.GetPixelv(targetPixel).A == 0) continue;
            if (!active)
            {
                // This inverts the alpha composite over the background, not just a visible color.
                var alpha = Mathf.Clamp((color.A - background.A) / (1f - background.A), 0f, 1f);
                if (alpha <= 0) continue;
                // Removes the background's contribution before un-premultiplying: with the numbers
                // above, colour becomes (c·0.75 − bg·0.25) / 0.5.
                color = (color * color.A - background * (background.A * (1f - alpha))) / alpha;
                color.A = alpha;
            }
            else if (ColorDistance(color, background) < 0.04f) continue;
            target.SetPixelv(targetPixel, target.GetPixelv(targetPixel).Blend(color));
        }
    }

    /// <summary>
    /// Uses the largest single RGB channel difference and ignores alpha.
    /// </summary>
    private static float ColorDistance(Color a, Color b) =>
        Mathf.Max(Mathf.Abs(a.R - b.R), Mathf.Max(Mathf.Abs(a.G - b.G), Mathf.Abs(a.B - b.B)));
}
