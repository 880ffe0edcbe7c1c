using Godot;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>
/// Holds the full-screen pages (screens, the opening video, the purchase panel). Each child is laid
/// out at the 2560×1440 design size and scaled uniformly to fit the host, centred.
/// </summary>
public partial class ScaledDesignScreenHost : Control
{
    public static readonly Vector2 DesignSize = new(2560, 1440);

    public override void _Ready()
    {
        Resized += LayoutChildren;
        ChildEnteredTree += LayoutChild;
        LayoutChildren();
    }

    public override void _ExitTree()
    {
        Resized -= LayoutChildren;
        ChildEnteredTree -= LayoutChild;
    }

    /// <summary>The uniform scale that fits the design into the host.</summary>
    public float DesignScale => Size.X <= 0 || Size.Y <= 0 ? 1f : Mathf.Min(Size.X / DesignSize.X, Size.Y / DesignSize.Y);

    private void LayoutChildren()
    {
        foreach (var child in GetChildren())
            LayoutChild(child);
    }

    private void LayoutChild(Node child)
    {
        if (child is not Control control) return;
        var scale = DesignScale;
        control.Size = DesignSize;
        control.Scale = new Vector2(scale, scale);
        control.Position = ((Size - DesignSize * scale) / 2).Floor();
    }
}
