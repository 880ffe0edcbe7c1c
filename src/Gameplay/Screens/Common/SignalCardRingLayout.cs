using System;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>
/// Card placement on the three concentric arcs of History and Likes, in the 2560×1440 design space
/// of the Cards container. The arcs share one centre below the content and open upwards: ring 0
/// (models) is the outer arc, ring 2 (videos) the inner one. Angles are in radians, screen-oriented
/// (−π/2 points straight up, larger angles lie further right).
/// </summary>
public static class SignalCardRingLayout
{
    private static readonly Vector2 Centre = new(1262f, 1560f);
    private static readonly Vector2 CardSize = new(360f, 200f);
    private static readonly float[] Radii = [1300f, 1000f, 700f];
    /// <summary>Half the angle each ring's cards spread over.</summary>
    private static readonly float[] HalfSweeps = [Mathf.DegToRad(36f), Mathf.DegToRad(30f), Mathf.DegToRad(30f)];

    /// <summary>
    /// The angle of the card at displayIndex when the ring shows shownCount cards, spread evenly
    /// over the ring's sweep. Index 0 is the rightmost card, so a forward scroll (which moves each
    /// record to the next lower index) carries cards towards larger angles.
    /// </summary>
    public static float Angle(int ring, int displayIndex, int shownCount)
    {
        if (ring is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(ring));
        if (shownCount <= 1) return -Mathf.Pi / 2f;
        float step = 2f * HalfSweeps[ring] / (shownCount - 1);
        return -Mathf.Pi / 2f + HalfSweeps[ring] - displayIndex * step;
    }

    /// <summary>The top-left position that centres a card on the ring at the given angle.</summary>
    public static Vector2 Position(int ring, float angle)
    {
        if (ring is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(ring));
        return Centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * Radii[ring] - CardSize / 2f;
    }
}
