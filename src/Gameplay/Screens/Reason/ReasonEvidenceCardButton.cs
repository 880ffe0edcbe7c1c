/*
 * A Godot button that shows one evidence card: a code label, a kind label, an optional thumbnail,
 * a frame texture loaded by asset key, and a selection outline. EnsureInitialized binds the child
 * nodes and subscribes the input handlers once. Configure calls it first, so a card can be
 * configured before _Ready runs. Presses, focus and left clicks become events for the owning
 * screen. _ExitTree undoes the subscriptions so the card can rejoin a tree.
 */
using System;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Screens.Common;
using Godot;

namespace MisaDex.Gameplay.Screens.Reason;

public partial class ReasonEvidenceCardButton : Button, IStoryThumbnailTarget
{
	private Control? _content;
	private ColorRect? _previewFill;
	private TextureRect? _thumbnail;
	private TextureRect? _frame;
	private Label? _code;
	private Label? _kind;
	private Panel? _selection;
	/// <summary>
	/// Guards against subscribing the handlers twice, since both _Ready and Configure call
	/// EnsureInitialized.
	/// </summary>
	private bool _isInitialized;
	private bool _dragEnabled;

	[Export]
	public string FrameAssetKey { get; set; } = string.Empty;

	[Export]
	public Texture2D? PlaceholderThumbnail { get; set; }

	[Export]
	public Color SelectionColor { get; set; } = new(0.15f, 0.86f, 1.0f, 0.95f);

	public string EvidenceId { get; private set; } = string.Empty;
	/// <summary>
	/// The story-thumbnail lookup uses the evidence id as its key.
	/// </summary>
	public string StoryThumbnailId => EvidenceId;
	public string EvidenceCode => _code?.Text ?? string.Empty;
	public bool IsSelected => _selection?.Visible ?? false;
	public bool HasThumbnail => _thumbnail?.Texture != null;
	/// <summary>
	/// Drag stays off until Configure passes dragEnabled, and a disabled or unidentified card can
	/// never start one.
	/// </summary>
	public bool CanStartStoryDrag => _dragEnabled && !Disabled && !string.IsNullOrWhiteSpace(EvidenceId);

	public event Action<ReasonEvidenceCardButton>? CardSelected;
	public event Action<ReasonEvidenceCardButton>? CardFocused;
	public event Action<ReasonEvidenceCardButton, Vector2>? StoryPointerPressed;
	public event Action<ReasonEvidenceCardButton>? DetailRequested;

	public override void _Ready()
	{
		EnsureInitialized();
	}

	public void EnsureInitialized()
	{
		if (_isInitialized)
		{
			return;
		}

		// The scene must provide these children at exactly these paths.
		_content = GetNode<Control>("Content");
		_previewFill = GetNode<ColorRect>("Content/PreviewFill");
		_thumbnail = GetNode<TextureRect>("Content/Thumbnail");
		_frame = GetNode<TextureRect>("Frame");
		_code = GetNode<Label>("Content/Code");
		_kind = GetNode<Label>("Content/Kind");
		_selection = GetNode<Panel>("Selection");
		Pressed += HandlePressed;
		FocusEntered += HandleFocusEntered;
		GuiInput += HandleGuiInput;
		_isInitialized = true;
	}

	public void Configure(
		string evidenceId,
		string code,
		string title,
		string kind,
		string frameAssetKey,
		Texture2D? thumbnail,
		Color selectionColor,
		bool selected,
		bool interactive,
		Vector2 visualSize,
		float contentRotationDegrees,
		Color contentModulate,
		bool dragEnabled = false)
	{
		// Blank strings throw before any state changes, but a non-positive visualSize throws
		// later, after the id, frame key, placeholder and drag flag are already assigned.
		ArgumentException.ThrowIfNullOrWhiteSpace(evidenceId);
		ArgumentException.ThrowIfNullOrWhiteSpace(code);
		ArgumentException.ThrowIfNullOrWhiteSpace(title);
		ArgumentException.ThrowIfNullOrWhiteSpace(kind);
		EnsureInitialized();
		EvidenceId = evidenceId;
		FrameAssetKey = frameAssetKey;
		PlaceholderThumbnail = thumbnail;
		SelectionColor = selectionColor;
		_dragEnabled = dragEnabled;
		ConfigureVisualBounds(visualSize, contentRotationDegrees, contentModulate);
		_code!.Text = code;
		_kind!.Text = kind;
		_thumbnail!.Texture = thumbnail;
		_thumbnail.Visible = thumbnail != null;
		_frame!.Texture = LoadFrame(frameAssetKey);
		_frame.Visible = _frame.Texture != null;
		// A non-interactive card is disabled, takes no focus and lets mouse events pass through
		// it.
		Disabled = !interactive;
		FocusMode = interactive ? FocusModeEnum.All : FocusModeEnum.None;
		MouseFilter = interactive ? MouseFilterEnum.Stop : MouseFilterEnum.Ignore;
		ApplySelectionColor();
		SetSelected(selected);
	}

	private void HandleGuiInput(InputEvent @event)
	{
		// Both branches require CanStartStoryDrag, so a card without drag raises neither. A
		// double-click is accepted only when a detail listener exists; otherwise it falls through
		// as an ordinary story press.
		if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: true } && CanStartStoryDrag)
		{
			if (@event is InputEventMouseButton { DoubleClick: true } && DetailRequested != null)
			{
				AcceptEvent();
				DetailRequested.Invoke(this);
				return;
			}

			StoryPointerPressed?.Invoke(this, GetViewport().GetMousePosition());
		}
	}

	public Control CreatePointerDragPreview()
	{
		EnsureInitialized();
		// The preview copies the card's current Size and ignores the mouse, so it does not take
		// pointer events while it follows the cursor.
		var preview = new Panel { CustomMinimumSize = Size, Size = Size, Modulate = new Color(0.8f, 0.95f, 1, 0.86f), MouseFilter = MouseFilterEnum.Ignore };
		var label = new Label { Text = EvidenceCode + "  " + _kind!.Text, Position = new Vector2(10, 10), Size = Size - new Vector2(20, 20), MouseFilter = MouseFilterEnum.Ignore };
		preview.AddChild(label);
		return preview;
	}

	public void ApplyStoryThumbnail(Texture2D? texture)
	{
		// Assumes EnsureInitialized has already run.
		_thumbnail!.Texture = texture;
		_thumbnail.Visible = texture != null;
	}

	private void ConfigureVisualBounds(Vector2 visualSize, float contentRotationDegrees, Color contentModulate)
	{
		if (visualSize.X <= 0 || visualSize.Y <= 0) throw new ArgumentOutOfRangeException(nameof(visualSize), "Reason evidence-card size must be positive.");
		CustomMinimumSize = visualSize;
		Size = visualSize;
		// A centred pivot makes rotation and scaling of the whole card turn about its middle.
		PivotOffset = visualSize * 0.5f;
		_frame!.Position = Vector2.Zero;
		_frame.Size = visualSize;
		_selection!.Position = Vector2.Zero;
		_selection.Size = visualSize;
		// The content is rotated inside fixed outer bounds, so it is shrunk until its rotated box
		// fits those bounds.
		Vector2 contentSize = ResolveUnrotatedSize(visualSize, contentRotationDegrees);
		_content!.Position = (visualSize - contentSize) * 0.5f;
		_content.Size = contentSize;
		_content.PivotOffset = contentSize * 0.5f;
		_content.RotationDegrees = contentRotationDegrees;
		_content.Modulate = contentModulate;
		// The preview area takes the top 72% after a 6% margin; both labels share a band starting
		// at 80% height.
		Rect2 previewRect = new(contentSize.X * 0.04f, contentSize.Y * 0.06f, contentSize.X * 0.92f, contentSize.Y * 0.72f);
		SetRect(_previewFill!, previewRect);
		SetRect(_thumbnail!, previewRect);
		SetRect(_code!, new Rect2(contentSize.X * 0.04f, contentSize.Y * 0.80f, contentSize.X * 0.66f, contentSize.Y * 0.14f));
		SetRect(_kind!, new Rect2(contentSize.X * 0.74f, contentSize.Y * 0.80f, contentSize.X * 0.22f, contentSize.Y * 0.14f));
		// The text scales against a 142-pixel content width, with a floor of 0.7. At width 284 the
		// scale is 2, giving fonts of 14 and 12. At width 79 the floor applies, giving 5 and 4.
		float textScale = Mathf.Max(0.7f, contentSize.X / 142f);
		_code!.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(7 * textScale));
		_kind!.AddThemeFontSizeOverride("font_size", Mathf.RoundToInt(6 * textScale));
	}

	private static Vector2 ResolveUnrotatedSize(Vector2 bounds, float rotationDegrees)
	{
		// Solves w·cos+h·sin=W and w·sin+h·cos=H for the unrotated size. For 100×140 at 10°:
		// det≈0.940, w≈78.9, h≈128.2. Near 45° det nears zero, so the bounds are returned
		// unchanged.
		float radians = Mathf.DegToRad(Mathf.Abs(rotationDegrees)); float cos = Mathf.Cos(radians), sin = Mathf.Sin(radians), det = cos * cos - sin * sin;
		return Mathf.Abs(det) < 0.001f ? bounds : new Vector2(Mathf.Max(1, (bounds.X * cos - bounds.Y * sin) / det), Mathf.Max(1, (bounds.Y * cos - bounds.X * sin) / det));
	}

	private static void SetRect(Control control, Rect2 rect)
	{
		control.Position = rect.Position;
		control.Size = rect.Size;
	}

	public void SetSelected(bool selected)
	{
		// Before initialization this does nothing, and IsSelected then reads false.
		if (_selection != null) _selection.Visible = selected;
	}

	public override void _ExitTree()
	{
		if (!_isInitialized) return;
		Pressed -= HandlePressed; FocusEntered -= HandleFocusEntered; GuiInput -= HandleGuiInput;
		// Added back to a tree, the card subscribes again through _Ready.
		_isInitialized = false; RequestReady();
	}

	private void ApplySelectionColor()
	{
		// If the theme panel is not a StyleBoxFlat, the colour is skipped. The duplicate keeps the
		// shared theme resource unchanged for other cards.
		if (_selection!.GetThemeStylebox("panel") is not StyleBoxFlat style) return;
		style = (StyleBoxFlat)style.Duplicate(); style.BorderColor = SelectionColor; _selection.AddThemeStyleboxOverride("panel", style);
	}

	private static Texture2D? LoadFrame(string assetKey)
	{
		if (string.IsNullOrWhiteSpace(assetKey)) return null;
		// A failed load is logged and yields null, so Configure hides the frame instead of
		// throwing.
		try { return AssetRegistry.Instance.Load<Texture2D>(assetKey); }
		catch (Exception ex) { GD.PushError($"Unable to load {assetKey}: {ex.Message}"); return null; }
	}

	private void HandlePressed()
	{
		CardSelected?.Invoke(this);
	}

	private void HandleFocusEntered()
	{
		CardFocused?.Invoke(this);
	}
}
