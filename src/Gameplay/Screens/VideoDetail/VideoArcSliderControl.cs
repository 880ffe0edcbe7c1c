/*
 * A Godot Range control that draws one of several pre-rendered arc images, chosen from its current
 * value, and snaps pointer drags and key presses to those discrete states. On _Ready it subscribes
 * to its own signals and loads one texture per state through AssetRegistry. The last texture also
 * supplies the alpha hit mask and the vertical track bounds that pointer input maps against.
 * ResolveStateIndex turns a value into a state index and ValueForState turns it back, so input
 * always sets Value to an exact state value. If loading fails, the control is made non-editable
 * and hidden.
 */
using System;
using MisaDex.AssetSystem.Runtime;
using Godot;

namespace MisaDex.Gameplay.Screens.VideoDetail;

public partial class VideoArcSliderControl : Godot.Range
{
    /// <summary>
    /// _HasPoint accepts a point when any opaque mask pixel lies within this distance on each axis,
    /// a window up to 13 by 13 pixels.
    /// </summary>
    private const int HitExpansionPixels = 6;
    /// <summary>
    /// Channels above 1 brighten the texture; in _Draw focus takes precedence over hover.
    /// </summary>
    private static readonly Color HoverModulate = new(1.06f, 1.06f, 1.06f);
    private static readonly Color FocusModulate = new(1.14f, 1.14f, 1.14f);

    [Export]
    public string AssetKeyPrefix { get; set; } = string.Empty;

    [Export(PropertyHint.Range, "2,60,1")]
    public int StateCount { get; set; } = 2;

    [Export]
    public bool Editable { get; set; } = true;

    private Texture2D[] _stateTextures = Array.Empty<Texture2D>();
    private Bitmap? _hitMask;
    private Rect2I _trackBounds;
    private bool _dragging;
    private bool _hovered;
    private double _dragStartValue;
    private bool _signalsConnected;

    /// <summary>
    /// _stateTextures stays empty if loading throws, so with a StateCount of two or more this
    /// remains false and drawing and input are skipped.
    /// </summary>
    public bool IsLoaded => _stateTextures.Length == StateCount;
    internal bool IsDragging => _dragging;

    [Signal]
    public delegate void DragStartedEventHandler();

    [Signal]
    public delegate void DragEndedEventHandler(bool valueChanged);

    /// <summary>
    /// The value maps to a 1-based state number; for example, Value 50 in 0..100 with 5 states
    /// gives 0.5 times 4, which is 2, so state 3.
    /// </summary>
    public int CurrentStateNumber => ResolveStateIndex(
        Value,
        MinValue,
        MaxValue,
        StateCount) + 1;

    public string CurrentAssetKey => BuildAssetKey(CurrentStateNumber);

    public Texture2D? FullStateTexture =>
        IsLoaded ? _stateTextures[^1] : null;

    public override void _Ready()
    {
        FocusMode = FocusModeEnum.All;
        MouseDefaultCursorShape = CursorShape.PointingHand;
        ValueChanged += HandleValueChanged;
        MouseEntered += HandleMouseEntered;
        MouseExited += HandleMouseExited;
        FocusEntered += HandleFocusChanged;
        FocusExited += HandleFocusChanged;
        _signalsConnected = true;

        // Signals are connected before loading so that _ExitTree still disconnects them when
        // loading throws.
        try
        {
            LoadStateTextures();
        }
        catch (Exception ex)
        {
            Editable = false;
            Visible = false;
            GD.PushError($"Unable to load Video arc states for {Name}: {ex.Message}");
        }

        QueueRedraw();
    }

    public override void _ExitTree()
    {
        // The flag prevents unsubscribing twice when _ExitTree runs without an intervening _Ready.
        if (!_signalsConnected)
        {
            return;
        }

        _signalsConnected = false;
        ValueChanged -= HandleValueChanged;
        MouseEntered -= HandleMouseEntered;
        MouseExited -= HandleMouseExited;
        FocusEntered -= HandleFocusChanged;
        FocusExited -= HandleFocusChanged;
        // Added back to a tree, the control subscribes again through _Ready.
        RequestReady();
    }

    public override void _Draw()
    {
        if (!IsLoaded)
        {
            return;
        }

        var texture = _stateTextures[CurrentStateNumber - 1];
        var modulate = HasFocus()
            ? FocusModulate
            : _hovered
                ? HoverModulate
                : Colors.White;
        DrawTextureRect(texture, new Rect2(Vector2.Zero, Size), false, modulate);
    }

    public override bool _HasPoint(Vector2 point)
    {
        if (_hitMask is null || !new Rect2(Vector2.Zero, Size).HasPoint(point))
        {
            return false;
        }

        // Pixel coordinates line up with the mask because every texture was checked to match the
        // control size; the search window is clipped to the mask edges.
        var pixelX = (int)MathF.Floor(point.X);
        var pixelY = (int)MathF.Floor(point.Y);
        var topY = Math.Max(0, pixelY - HitExpansionPixels);
        var bottomY = Math.Min(_hitMask.GetSize().Y - 1, pixelY + HitExpansionPixels);
        var leftX = Math.Max(0, pixelX - HitExpansionPixels);
        var rightX = Math.Min(_hitMask.GetSize().X - 1, pixelX + HitExpansionPixels);

        for (var y = topY; y <= bottomY; y++)
        {
            for (var x = leftX; x <= rightX; x++)
            {
                if (_hitMask.GetBit(x, y))
                {
                    return true;
                }
            }
        }

        return false;
    }

    public override void _GuiInput(InputEvent inputEvent)
    {
        if (!Editable || !IsLoaded)
        {
            return;
        }

        // A press starts a drag and records the starting value. A release counts only if a drag is
        // active. Every left-button event returns here, whether or not it was accepted.
        if (inputEvent is InputEventMouseButton { ButtonIndex: MouseButton.Left } mouseButton)
        {
            if (mouseButton.Pressed)
            {
                _dragging = true;
                _dragStartValue = Value;
                GrabFocus();
                SetValueFromPointer(mouseButton.Position);
                EmitSignal(SignalName.DragStarted);
                AcceptEvent();
            }
            else if (_dragging)
            {
                SetValueFromPointer(mouseButton.Position);
                _dragging = false;
                // The values are compared as floats, so a drag that ends on the state it started
                // from reports no change.
                var valueChanged = !Mathf.IsEqualApprox((float)_dragStartValue, (float)Value);
                EmitSignal(SignalName.DragEnded, valueChanged);
                AcceptEvent();
            }

            return;
        }

        if (inputEvent is InputEventMouseMotion mouseMotion)
        {
            if (_dragging)
            {
                SetValueFromPointer(mouseMotion.Position);
                AcceptEvent();
            }

            return;
        }

        if (inputEvent is InputEventKey { Pressed: true } key)
        {
            // Echoes are ignored, so holding a key moves only one state.
            if (key.Echo)
            {
                return;
            }

            if (HandleKeyInput(key))
            {
                AcceptEvent();
            }
        }
    }

    /// <summary>
    /// SetValueNoSignal bypasses ValueChanged, so HandleValueChanged does not run and the redraw
    /// has to be queued here.
    /// </summary>
    public void SetValueWithoutSignal(double value)
    {
        SetValueNoSignal(value);
        QueueRedraw();
    }

    internal static int ResolveStateIndex(
        double value,
        double minimum,
        double maximum,
        int stateCount)
    {
        // With degenerate input, such as fewer than two states or an empty range, the result is
        // state 0.
        if (stateCount < 2 || maximum <= minimum)
        {
            return 0;
        }

        var normalized = Math.Clamp(
            (value - minimum) / (maximum - minimum),
            0d,
            1d);
        // Midpoints round away from zero; with 3 states, a normalized 0.25 scales to 0.5 and
        // resolves to index 1.
        return Math.Clamp(
            (int)Math.Round(
                normalized * (stateCount - 1),
                MidpointRounding.AwayFromZero),
            0,
            stateCount - 1);
    }

    private void LoadStateTextures()
    {
        if (string.IsNullOrWhiteSpace(AssetKeyPrefix))
        {
            throw new InvalidOperationException("AssetKeyPrefix is required.");
        }

        if (StateCount < 2)
        {
            throw new InvalidOperationException("At least two arc states are required.");
        }

        var textures = new Texture2D[StateCount];
        for (var index = 0; index < textures.Length; index++)
        {
            var assetKey = BuildAssetKey(index + 1);
            textures[index] = AssetRegistry.Instance.Load<Texture2D>(assetKey);
            if (textures[index] is null)
            {
                throw new InvalidOperationException($"Texture is unavailable: {assetKey}.");
            }

            // Size is read at load time and truncated, so each texture must match the control's
            // whole-pixel size exactly.
            var expectedSize = new Vector2I((int)Size.X, (int)Size.Y);
            if (textures[index].GetSize() != expectedSize)
            {
                throw new InvalidOperationException(
                    $"Unexpected texture size for {assetKey}: {textures[index].GetSize()} instead of {expectedSize}.");
            }
        }

        _stateTextures = textures;
        // The full-state image defines the track: its used rectangle bounds pointer mapping, and
        // pixels with alpha above 0.04 form the hit mask.
        var fullImage = _stateTextures[^1].GetImage();
        _trackBounds = fullImage.GetUsedRect();
        _hitMask = new Bitmap();
        _hitMask.CreateFromImageAlpha(fullImage, 0.04f);
    }

    /// <summary>
    /// For example, prefix "arc" and state 3 produce "arc.state03".
    /// </summary>
    private string BuildAssetKey(int stateNumber) =>
        $"{AssetKeyPrefix}.state{stateNumber:00}";

    private void HandleValueChanged(double value)
    {
        QueueRedraw();
    }

    private void HandleMouseEntered()
    {
        _hovered = true;
        QueueRedraw();
    }

    private void HandleMouseExited()
    {
        _hovered = false;
        QueueRedraw();
    }

    private void HandleFocusChanged()
    {
        QueueRedraw();
    }

    private void SetValueFromPointer(Vector2 position)
    {
        // Y is inverted so the bottom row maps to 0 and the top row to 1. With rows 10 to 109, a
        // pointer at y 59.5 gives (109 - 59.5) / 99, which is 0.5.
        var top = _trackBounds.Position.Y;
        var bottom = _trackBounds.End.Y - 1;
        var normalized = bottom <= top
            ? 0d
            : Math.Clamp((bottom - position.Y) / (bottom - top), 0d, 1d);
        // The pointer position resolves to a state and Value is set to that state's exact value,
        // so dragging moves in steps.
        Value = ValueForState(ResolveStateIndex(normalized, 0d, 1d, StateCount));
    }

    private bool HandleKeyInput(InputEventKey key)
    {
        var currentIndex = CurrentStateNumber - 1;
        var targetIndex = key.Keycode switch
        {
            Key.Right => currentIndex + 1,
            Key.Up => currentIndex + 1,
            Key.Left => currentIndex - 1,
            Key.Down => currentIndex - 1,
            Key.Home => 0,
            Key.End => StateCount - 1,
            _ => currentIndex,
        };
        targetIndex = Math.Clamp(targetIndex, 0, StateCount - 1);

        // Home and End are always consumed, while other keys return false at a limit or when
        // unlisted, so the event stays unaccepted.
        if (targetIndex == currentIndex &&
            key.Keycode != Key.Home &&
            key.Keycode != Key.End)
        {
            return false;
        }

        Value = ValueForState(targetIndex);
        return true;
    }

    private double ValueForState(int stateIndex)
    {
        // A degenerate range or too few states gives MinValue, matching ResolveStateIndex
        // returning 0.
        if (StateCount < 2 || MaxValue <= MinValue)
        {
            return MinValue;
        }

        // For example, with range 0..100 and 5 states, index 2 gives 2 / 4, which is 0.5, so the
        // value is 50.
        var normalized = (double)Math.Clamp(stateIndex, 0, StateCount - 1) / (StateCount - 1);
        return MinValue + (MaxValue - MinValue) * normalized;
    }
}
