/*
 * A Godot button that shows one preview card for either a story signal or a demo placeholder, with
 * a frame, a thumbnail, code and kind labels, and a selection panel. EnsureInitialized must run
 * before Configure, ConfigureDemo or ApplyPreview, because they use the child nodes it looks up.
 * It ends by calling Clear, so a new card starts hidden and disabled until one of the Configure
 * methods fills it in. A single press raises CardSelected, while a double-click or Enter raises
 * CardActivated.
 */
using System;
using MisaDex.Gameplay.Story;
using MisaDex.AssetSystem.Runtime;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

public partial class SignalPreviewCardButton : Button, IStoryThumbnailTarget
{
    [Export] public string FrameAssetKey { get; set; }
    [Export] public string RingFrameAssetKey { get; set; }
    [Export] public Texture2D PlaceholderThumbnail { get; set; }
    /// <summary>
    /// This colour is read only in EnsureInitialized, so changing it after initialization does not
    /// recolour the border.
    /// </summary>
    [Export] public Color SelectionColor { get; set; } = new(0.24f, 0.88f, 1.0f, 0.95f);

    private TextureRect _frame;
    private TextureRect _thumbnail;
    private Label _code;
    private Label _kind;
    private Panel _selection;
    private Texture2D _cleanFrameTexture;
    private Texture2D _ringFrameTexture;
    /// <summary>
    /// Guards EnsureInitialized so it runs once, which keeps HandlePressed from being subscribed
    /// twice. _EnterTree and _ExitTree also check it.
    /// </summary>
    private bool _isInitialized;

    public StorySignalDefinition Signal { get; private set; }
    public string StoryThumbnailId => Signal?.Id;
    public string RecordId { get; private set; }
    public string RecordCode => _code?.Text ?? string.Empty;
    public bool IsDemoPlaceholder { get; private set; }
    /// <summary>
    /// This is false before initialization and whenever the thumbnail is hidden or has no texture.
    /// </summary>
    public bool HasThumbnail => _thumbnail?.Visible == true && _thumbnail.Texture != null;
    public bool IsSelected => _selection?.Visible == true;
    public SignalPreviewKind? PreviewKind { get; private set; }

    public event Action<SignalPreviewCardButton> CardSelected;
    public event Action<SignalPreviewCardButton> CardActivated;

    public override void _GuiInput(InputEvent @event)
    {
        // Only a left-button double-click press or a non-repeating Enter or keypad Enter counts.
        // Single clicks reach CardSelected through the Pressed signal instead.
        var isOpenActivation =
            @event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true, DoubleClick: true }
            || @event is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Enter or Key.KpEnter };

        // Demo cards have a null Signal, so they never raise CardActivated. Input is consumed only
        // when the event actually fires; anything else falls through to the normal Button
        // handling.
        if (CardActivated != null && Signal != null && isOpenActivation)
        {
            CardActivated?.Invoke(this);
            AcceptEvent();
        }
    }

    public void ApplyPreview(Texture2D texture)
    {
        _thumbnail.Texture = texture;
        _thumbnail.Visible = texture != null;
    }

    public void ApplyStoryThumbnail(Texture2D texture)
    {
        ApplyPreview(texture);
    }

    public override void _Ready()
    {
        EnsureInitialized();
    }

    /// <summary>
    /// This can be called before _Ready, so a card can be configured early, as long as its child
    /// nodes already exist. Later calls return at once.
    /// </summary>
    public void EnsureInitialized()
    {
        if (_isInitialized)
            return;

        _frame = GetNode<TextureRect>("Frame");
        _thumbnail = GetNode<TextureRect>("Thumbnail");
        _code = GetNode<Label>("Code");
        _kind = GetNode<Label>("Kind");
        _selection = GetNode<Panel>("Selection");
        if (_selection.GetThemeStylebox("panel") is StyleBoxFlat selection)
        {
            // The stylebox is duplicated so that setting the border colour does not change a
            // stylebox shared with other nodes that use the same theme resource.
            selection = (StyleBoxFlat)selection.Duplicate(false);
            selection.BorderColor = SelectionColor;
            _selection.AddThemeStyleboxOverride("panel", selection);
        }

        _cleanFrameTexture = LoadFrame(FrameAssetKey);
        _ringFrameTexture = LoadFrame(RingFrameAssetKey);
        _frame.Texture = _cleanFrameTexture;
        _frame.Visible = _frame.Texture != null;
        Pressed += HandlePressed;
        _isInitialized = true;
        Clear();
    }

    public override void _EnterTree()
    {
        // A card added back to a tree gets the handler that _ExitTree removed.
        if (_isInitialized && IsNodeReady())
            Pressed += HandlePressed;
    }

    public override void _ExitTree()
    {
        if (_isInitialized)
            Pressed -= HandlePressed;
    }

    public void Configure(StorySignalDefinition signal, bool isSelected)
    {
        ArgumentNullException.ThrowIfNull(signal);
        Signal = signal;
        RecordId = signal.Id;
        IsDemoPlaceholder = false;
        // Each signal kind maps to the preview kind of the same name. Any other value throws, and
        // by then Signal and RecordId have already been assigned.
        PreviewKind = signal.Kind switch
        {
            StorySignalKind.Image => SignalPreviewKind.Image,
            StorySignalKind.Video => SignalPreviewKind.Video,
            StorySignalKind.Model => SignalPreviewKind.Model,
            _ => throw new ArgumentOutOfRangeException(nameof(signal))
        };

        Visible = true;
        Disabled = false;
        FocusMode = FocusModeEnum.All;
        _code.Text = signal.Code;
        // For example, Video becomes the label "VIDEO".
        _kind.Text = PreviewKind.Value.ToString().ToUpperInvariant();
        LoadImageThumbnail(signal);
        SetSelected(isSelected);
    }

    public void ConfigureDemo(string recordId, string code, string title, SignalPreviewKind kind, bool isSelected)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(recordId);
        ArgumentException.ThrowIfNullOrWhiteSpace(code);
        ArgumentException.ThrowIfNullOrWhiteSpace(title);
        if (!Enum.IsDefined(kind))
            throw new ArgumentOutOfRangeException(nameof(kind));

        Signal = null;
        RecordId = recordId;
        IsDemoPlaceholder = true;
        PreviewKind = kind;
        Visible = true;
        Disabled = false;
        FocusMode = FocusModeEnum.All;
        _code.Text = code;
        _kind.Text = kind.ToString().ToUpperInvariant();
        _thumbnail.Texture = PlaceholderThumbnail;
        // If no placeholder texture is exported, the demo card shows no thumbnail.
        _thumbnail.Visible = PlaceholderThumbnail != null;
        SetSelected(isSelected);
    }

    public void Clear()
    {
        Signal = null;
        RecordId = null;
        IsDemoPlaceholder = false;
        PreviewKind = null;
        Visible = false;
        Disabled = true;
        FocusMode = FocusModeEnum.None;
        // Before initialization all the child fields are null. Only _thumbnail is checked because
        // EnsureInitialized assigns all of them together.
        if (_thumbnail != null)
        {
            _thumbnail.Texture = null;
            _thumbnail.Visible = false;
            _code.Text = string.Empty;
            _kind.Text = string.Empty;
            _selection.Visible = false;
        }
    }

    public void SetSelected(bool selected)
    {
        if (_selection != null)
            _selection.Visible = selected;
    }

    public void UseRingFrame(bool useRingFrame)
    {
        if (_frame == null)
            return;
        // If the chosen texture failed to load or its key was blank, the frame is hidden rather
        // than shown empty.
        _frame.Texture = useRingFrame ? _ringFrameTexture : _cleanFrameTexture;
        _frame.Visible = _frame.Texture != null;
    }

    private Texture2D LoadFrame(string assetKey)
    {
        // A blank key means the card has no frame, and no error is logged.
        if (string.IsNullOrWhiteSpace(assetKey))
            return null;
        try
        {
            return AssetRegistry.Instance.Load<Texture2D>(assetKey);
        }
        catch (Exception ex)
        {
            GD.PushError($"Unable to load {assetKey}: {ex.Message}");
            return null;
        }
    }

    private void LoadImageThumbnail(StorySignalDefinition signal)
    {
        _thumbnail.Texture = null;
        _thumbnail.Visible = false;
        // Only image signals get a thumbnail, so video and model cards keep it hidden.
        if (signal.Kind != StorySignalKind.Image)
            return;

        try
        {
            _thumbnail.Texture = AssetRegistry.Instance.Load<Texture2D>(signal.AssetKey);
            // Visible is set only after the load succeeds, so a failed load leaves the thumbnail
            // hidden and just logs the error.
            _thumbnail.Visible = true;
        }
        catch (Exception ex)
        {
            GD.PushError($"Unable to load History thumbnail {signal.AssetKey}: {ex.Message}");
        }
    }

    private void HandlePressed()
    {
        // Cleared cards have a null RecordId and stay silent. Both Configure methods set it.
        if (!string.IsNullOrWhiteSpace(RecordId))
            CardSelected?.Invoke(this);
    }
}
