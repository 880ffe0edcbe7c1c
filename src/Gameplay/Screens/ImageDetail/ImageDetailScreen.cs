/*
 * Shows one image signal and moves it between three visual states: Clean, Ring and Export. _Ready
 * loads the textures, fills the information labels and binds the image, showing an error status if
 * that fails. It then wires the buttons and applies Clean without moving focus. Every state change
 * goes through ApplyVisualState, which swaps the background, shows the ring buttons or the export
 * dialog, starts the panel motion and rebuilds a wrap-around focus chain. Enter and Exit only
 * start and stop playback and text motion. _ExitTree removes the handlers that _Ready added.
 */
using Godot;
using System;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.Common.Motion;
using MisaDex.Gameplay.Progress;
using MisaDex.Gameplay.Story;

namespace MisaDex.Gameplay.Screens.ImageDetail;

public partial class ImageDetailScreen : SignalScreenBase
{
	public override MainScreenId ScreenId => MainScreenId.ImageDetail;
	public string DisplayedSignalId { get; private set; }
	public Vector2 DisplayedTextureSize { get; private set; }
	public ImageDetailVisualState VisualState { get; private set; }
	/// <summary>
	/// Falls back to Png until _Ready has created the export controller.
	/// </summary>
	public ImageExportFormat SelectedExportFormat => _exportDemo?.SelectedFormat ?? ImageExportFormat.Png;
	public event Action<ImageRingAction> RingActionRequested;
	public event Action<ImageExportAction> ExportActionRequested;

	/// <summary>
	/// Layout rectangles given as position and size. In this class only ExportDialogBounds is read,
	/// and it is passed to the export controller.
	/// </summary>
	public static readonly Vector2 DesignSize = new(2560f, 1440f);
	public static readonly Rect2 GlassBounds = new(260f, 160f, 2005f, 1065f);
	public static readonly Rect2 InformationBounds = new(460f, 220f, 350f, 940f);
	public static readonly Rect2 PhotoBounds = new(810f, 220f, 1230f, 940f);
	public static readonly Rect2 RingFavoriteBounds = new(2018f, 716f, 247f, 217f);
	public static readonly Rect2 RingExportBounds = new(1988f, 883f, 128f, 282f);
	public static readonly Rect2 ExportDialogBounds = new(840f, 300f, 920f, 650f);
	public static readonly Rect2 ExportPngBounds = new(908f, 499f, 160f, 60f);
	public static readonly Rect2 ExportJpgBounds = new(1088f, 499f, 160f, 60f);
	public static readonly Rect2 ExportTiffBounds = new(1268f, 499f, 160f, 60f);
	public static readonly Rect2 ExportWebpBounds = new(1448f, 499f, 160f, 60f);
	public static readonly Rect2 ExportPathBounds = new(1538f, 657f, 200f, 60f);
	public static readonly Rect2 ExportImageBounds = new(912f, 782f, 704f, 74f);
	public const string BackgroundAssetKey = "ui.screen.image.clean.background";
	public const string RingBackgroundAssetKey = "ui.screen.image.ring.background";
	public const string InformationPaperAssetKey = "ui.shared.field_note.paper.blank";
	public const string RingFavoriteAssetKey = "ui.screen.image.ring.button.favorites.default";
	public const string RingExportAssetKey = "ui.screen.image.ring.button.export.default";
	public const string ExportBackgroundAssetKey = "ui.screen.image.export.background";
	public const string ExportFavoriteAssetKey = "ui.screen.image.export.button.favorites.default";
	public const string ExportArcAssetKey = "ui.screen.image.export.button.export.default";
	/// <summary>
	/// Tint applied to both favorite buttons while the signal is liked; unliked buttons return to
	/// white.
	/// </summary>
	private static readonly Color FavoriteSelectedModulate = new(0.72f, 1f, 1f, 1f);
	private TextureRect _background;
	private Texture2D _cleanBackground;
	private Texture2D _ringBackground;
	private Texture2D _exportBackground;
	private Button _photoRingButton;
	private ImageRingButton _favoriteButton;
	private ImageRingButton _exportButton;
	private ImageRingButton _exportFavoriteButton;
	/// <summary>
	/// Holds only the two ring buttons, not the export dialog's favorite button, so hover grouping
	/// and ring visibility leave that button alone.
	/// </summary>
	private ImageRingButton[] _ringButtons;
	private ImageExportButton[] _exportButtons;
	/// <summary>
	/// The first four entries of _exportButtons. Their order must match the format list given to
	/// the controller, because Export focus and the focus chain start at index 0 (Png).
	/// </summary>
	private ImageExportButton[] _formatButtons;
	private ExportDemoController<ImageExportFormat> _exportDemo;
	private PanelTransitionMotion _panelMotion;
	private PaperTextRevealMotion _paperTextMotion;
	private RuntimeGifPlayer _signalAnimationPlayer;
	private ReceiverSurfaceShell _surfaceShell;
	private Button _backButton;

	/// <summary>
	/// Stores the signal as an image kind. _Ready reads it back through RequireConfiguredSignal, so
	/// this must run before the node is readied.
	/// </summary>
	public void Configure(StorySignalDefinition signal, bool isFavorite)
	{
		ConfigureSignal(signal, isFavorite, StorySignalKind.Image);
	}

	public override void _Ready()
	{
		// The motion nodes are created first because the ApplyVisualState call at the end of
		// _Ready uses _panelMotion.
		_panelMotion = new PanelTransitionMotion();
		AddChild(_panelMotion);
		_paperTextMotion = new PaperTextRevealMotion();
		AddChild(_paperTextMotion);
		var signal = RequireConfiguredSignal();
		_background = FindRequiredDescendant<TextureRect>("Background");
		// Each of these may be null after a failed load; ApplyVisualState then hides the
		// background instead of showing a missing texture.
		_cleanBackground = LoadUiTexture(BackgroundAssetKey);
		_ringBackground = LoadUiTexture(RingBackgroundAssetKey);
		_exportBackground = LoadUiTexture(ExportBackgroundAssetKey);
		LoadTextureOrHide("InformationPaper", InformationPaperAssetKey);
		LoadTextureOrHide("ExportArcIndicator", ExportArcAssetKey);
		var photo = FindRequiredDescendant<TextureRect>("SignalImage");
		var status = FindRequiredDescendant<Label>("Status");
		PopulateSignalInformation(signal);
		// A failed image load does not stop setup. The photo is hidden, the status label shows the
		// error and the failure is recorded. DisplayedSignalId and DisplayedTextureSize keep their
		// defaults.
		try
		{
			var texture = LoadImage(signal.AssetKey);
			RuntimeGifPlayer.Bind(photo, texture);
			// May be null, which is why Enter and Exit reach it through the null-conditional
			// operator.
			_signalAnimationPlayer = photo.GetNodeOrNull<RuntimeGifPlayer>("RuntimeGifPlayback");
			DisplayedSignalId = signal.Id;
			DisplayedTextureSize = photo.Texture.GetSize();
			// Truncates each axis, so a 1920×1080 texture reads "1920 × 1080".
			FindRequiredDescendant<Label>("Dimensions").Text =
				$"{(int)DisplayedTextureSize.X} × {(int)DisplayedTextureSize.Y}";
			status.Visible = false;
		}
		catch (Exception exception)
		{
			photo.Visible = false;
			RecordInteraction("resource_failed", "image_load_failed", signal.AssetKey);
			status.Text = "ASSET LOAD ERROR";
			GD.PushError($"Unable to show {signal.AssetKey}: {exception.Message}");
		}
		_surfaceShell = FindRequiredDescendant<ReceiverSurfaceShell>("SurfaceShell");
		_backButton = FindRequiredDescendant<Button>("BackButton");
		_photoRingButton = FindRequiredDescendant<Button>("PhotoRingButton");
		_favoriteButton = FindRequiredDescendant<ImageRingButton>("LikedButton");
		_exportButton = FindRequiredDescendant<ImageRingButton>("ExportButton");
		_ringButtons = [_favoriteButton, _exportButton];
		_exportFavoriteButton = FindRequiredDescendant<ImageRingButton>("ExportLikedButton");
		var exportArc = FindRequiredDescendant<TextureRect>("ExportArcIndicator");
		var exportDialog = FindRequiredDescendant<TextureRect>("ExportDialog");
		var exportPath = FindRequiredDescendant<Label>("ExportPathValue");
		var exportStatus = FindRequiredDescendant<Label>("ExportStatus");
		_exportButtons =
		[
			FindRequiredDescendant<ImageExportButton>("PngButton"),
			FindRequiredDescendant<ImageExportButton>("JpgButton"),
			FindRequiredDescendant<ImageExportButton>("TiffButton"),
			FindRequiredDescendant<ImageExportButton>("WebpButton"),
			FindRequiredDescendant<ImageExportButton>("SelectPathButton"),
			FindRequiredDescendant<ImageExportButton>("ExportImageButton")
		];
		// Only the four format buttons. The path and export buttons at indexes 4 and 5 are not
		// format choices.
		_formatButtons = [_exportButtons[0], _exportButtons[1], _exportButtons[2], _exportButtons[3]];
		_exportDemo = new ExportDemoController<ImageExportFormat>(
			exportDialog,
			_exportBackground,
			ExportDialogBounds,
			_exportFavoriteButton,
			exportArc,
			exportPath,
			exportStatus,
			_exportButtons,
			_formatButtons,
			[ImageExportFormat.Png, ImageExportFormat.Jpg, ImageExportFormat.Tiff, ImageExportFormat.Webp],
			ImageExportFormat.Png);
		_surfaceShell.BackRequested += HandleBackRequested;
		_photoRingButton.Pressed += ToggleRing;
		foreach (var button in _ringButtons)
		{
			button.ActionRequested += HandleRingAction;
			button.MouseEntered += HandleMotionGroupHoverChanged;
			button.MouseExited += HandleMotionGroupHoverChanged;
		}
		_exportFavoriteButton.ActionRequested += HandleRingAction;
		foreach (var button in _exportButtons)
		{
			button.ActionRequested += HandleExportAction;
		}
		// Brings the favorite buttons and ready label in line with the stored favorite flag before
		// the first state is applied.
		ApplyFavoriteState(FavoriteState);
		// Focus is not moved here; Enter grabs focus on the photo button once the screen becomes
		// active.
		ApplyVisualState(ImageDetailVisualState.Clean, false);
	}

	/// <summary>
	/// Pauses animation and stops running motions but keeps the event subscriptions, so the screen
	/// can be entered again.
	/// </summary>
	public override void Exit()
	{
		_signalAnimationPlayer?.SetProcess(false);
		_panelMotion?.Cancel();
		_paperTextMotion?.Cancel();
	}

	/// <summary>
	/// Each field is null-checked because _Ready assigns them in sequence and may not have reached
	/// all of them.
	/// </summary>
	public override void _ExitTree()
	{
		_panelMotion?.Cancel();
		_paperTextMotion?.Cancel();
		if (_surfaceShell != null)
		{
			_surfaceShell.BackRequested -= HandleBackRequested;
		}
		if (_photoRingButton != null)
		{
			_photoRingButton.Pressed -= ToggleRing;
		}
		if (_ringButtons != null)
		{
			foreach (var button in _ringButtons)
			{
				button.ActionRequested -= HandleRingAction;
				button.MouseEntered -= HandleMotionGroupHoverChanged;
				button.MouseExited -= HandleMotionGroupHoverChanged;
			}
		}
		if (_exportFavoriteButton != null)
		{
			_exportFavoriteButton.ActionRequested -= HandleRingAction;
		}
		if (_exportButtons != null)
		{
			foreach (var button in _exportButtons)
			{
				button.ActionRequested -= HandleExportAction;
			}
		}
	}

	public override void Enter()
	{
		_signalAnimationPlayer?.SetProcess(true);
		// Reveals the information labels in this order each time the screen is entered.
		_paperTextMotion?.Play(
			FindRequiredDescendant<Label>("Title"),
			FindRequiredDescendant<Label>("StoryCaption"),
			FindRequiredDescendant<Label>("SignalCode"),
			FindRequiredDescendant<Label>("Dimensions"),
			FindRequiredDescendant<Label>("MediaType"),
			FindRequiredDescendant<Label>("StableId"),
			FindRequiredDescendant<Label>("ReadyState"));
		_photoRingButton?.GrabFocus();
	}

	public override void _UnhandledKeyInput(InputEvent inputEvent)
	{
		// Reacts only to the first Escape press, not to key repeats. It steps back one level:
		// Export to Ring, Ring to Clean, Clean to the main screen.
		if (inputEvent is InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape })
		{
			if (VisualState == ImageDetailVisualState.Export)
			{
				ApplyVisualState(ImageDetailVisualState.Ring, true);
			}
			else if (VisualState == ImageDetailVisualState.Ring)
			{
				ApplyVisualState(ImageDetailVisualState.Clean, true);
			}
			else
			{
				RequestReturnToMain();
			}
			// The key is consumed in every branch, so no other node also handles the same Escape.
			GetViewport().SetInputAsHandled();
		}
	}

	protected override void OnFavoriteStateChanged(bool isFavorite)
	{
		// Returns early when called before _Ready has located the buttons.
		if (_favoriteButton == null)
		{
			return;
		}
		_favoriteButton.ButtonPressed = isFavorite;
		_favoriteButton.Modulate = isFavorite ? FavoriteSelectedModulate : Colors.White;
		_exportFavoriteButton.ButtonPressed = isFavorite;
		_exportFavoriteButton.Modulate = isFavorite ? FavoriteSelectedModulate : Colors.White;
		// Overwrites the ready label set by PopulateSignalInformation so it also shows the liked
		// state.
		FindRequiredDescendant<Label>("ReadyState").Text = isFavorite ? "SIGNAL READY / LIKED" : "SIGNAL READY";
	}

	private void PopulateSignalInformation(StorySignalDefinition signal)
	{
		FindRequiredDescendant<Label>("StoryCaption").Text = signal.Caption;
		FindRequiredDescendant<Label>("Title").Text = signal.Title;
		// Adds a fixed " / VISUAL" suffix after the signal's code.
		FindRequiredDescendant<Label>("SignalCode").Text = signal.Code + " / VISUAL";
		FindRequiredDescendant<Label>("MediaType").Text = "IMAGE";
		FindRequiredDescendant<Label>("StableId").Text = signal.Id.ToUpperInvariant();
		FindRequiredDescendant<Label>("ReadyState").Text = "SIGNAL READY";
	}

	/// <summary>
	/// Checks the manifest type with an ordinal comparison, so only the exact lowercase "image"
	/// passes. Any other type throws, and the catch in _Ready turns that into the load error
	/// status.
	/// </summary>
	private static Texture2D LoadImage(string assetKey)
	{
		var manifestEntry = AssetRegistry.Instance.GetRequiredAsset(assetKey);
		if (!string.Equals(manifestEntry.Type, "image", StringComparison.Ordinal))
		{
			throw new InvalidOperationException($"Asset is not an image: {manifestEntry.AssetKey} ({manifestEntry.Type})");
		}
		return AssetRegistry.Instance.Load<Texture2D>(assetKey);
	}

	/// <summary>
	/// Decorative textures fail softly: the error is logged and null is returned, so the screen
	/// still builds.
	/// </summary>
	private static Texture2D LoadUiTexture(string assetKey)
	{
		try
		{
			return AssetRegistry.Instance.Load<Texture2D>(assetKey);
		}
		catch (Exception exception)
		{
			GD.PushError($"Unable to load {assetKey}: {exception.Message}");
			return null;
		}
	}

	/// <summary>
	/// Switches between Clean and Ring only. In Export the photo button is disabled, and
	/// ToggleRingMenu skips the call.
	/// </summary>
	private void ToggleRing() => ApplyVisualState(
		VisualState == ImageDetailVisualState.Clean ? ImageDetailVisualState.Ring : ImageDetailVisualState.Clean,
		true);
	public override bool SupportsRingMenu => true;
	public override void ToggleRingMenu()
	{
		if (VisualState != ImageDetailVisualState.Export)
		{
			ToggleRing();
		}
	}

	/// <summary>
	/// Shared by both favorite buttons. OpenExport enters the Export state only when
	/// RequestExportSurvey returns false. The event is raised after handling, and an unknown action
	/// throws before it is raised.
	/// </summary>
	private void HandleRingAction(ImageRingAction action)
	{
		switch (action)
		{
			case ImageRingAction.ToggleFavorite:
				RequestIntent(MainScreenIntentKind.ToggleFavorite, Signal);
				break;
			case ImageRingAction.OpenExport:
				if (!RequestExportSurvey())
				{
					ApplyVisualState(ImageDetailVisualState.Export, true);
				}
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(action));
		}
		RingActionRequested?.Invoke(action);
	}

	private void HandleExportAction(ImageExportAction action)
	{
		// Every action is recorded before the switch, including one that then throws as out of
		// range.
		RecordInteraction("export_demo_action", action.ToString());
		switch (action)
		{
			case ImageExportAction.SelectPng:
				_exportDemo.SelectFormat(ImageExportFormat.Png);
				break;
			case ImageExportAction.SelectJpg:
				_exportDemo.SelectFormat(ImageExportFormat.Jpg);
				break;
			case ImageExportAction.SelectTiff:
				_exportDemo.SelectFormat(ImageExportFormat.Tiff);
				break;
			case ImageExportAction.SelectWebp:
				_exportDemo.SelectFormat(ImageExportFormat.Webp);
				break;
			case ImageExportAction.SelectPathDemo:
				// Path selection and export only update the dialog's display; this class writes no
				// file.
				_exportDemo.ShowPathSelectionDemo();
				GD.Print("Image export path selection is a UI-only demo.");
				break;
			case ImageExportAction.ExportImageDemo:
				_exportDemo.ShowExportPreview();
				GD.Print("Image export file output remains intentionally deferred.");
				break;
			default:
				throw new ArgumentOutOfRangeException(nameof(action));
		}
		ExportActionRequested?.Invoke(action);
	}

	/// <summary>
	/// While any ring button is hovered, the focus highlight is suppressed on the others. Hovering
	/// Export hides Favorite's focus look, and leaving both buttons clears all suppression.
	/// </summary>
	private void HandleMotionGroupHoverChanged()
	{
		var anyRingButtonHovered = false;
		foreach (var button in _ringButtons)
		{
			anyRingButtonHovered |= button.IsHovered();
		}
		foreach (var button in _ringButtons)
		{
			button.SetFocusVisualSuppressed(anyRingButtonHovered && !button.IsHovered());
		}
	}

	private void ApplyVisualState(ImageDetailVisualState state, bool moveFocus)
	{
		// An interaction is recorded only when the state actually changes, so reapplying the same
		// state is not logged.
		if (VisualState != state)
		{
			RecordInteraction("menu_state", state.ToString());
		}
		VisualState = state;
		var showRing = state == ImageDetailVisualState.Ring;
		var showExport = state == ImageDetailVisualState.Export;
		var background = state switch
		{
			ImageDetailVisualState.Clean => _cleanBackground,
			ImageDetailVisualState.Ring => _ringBackground,
			ImageDetailVisualState.Export => _exportBackground,
			_ => null
		};
		// A null texture for the chosen state hides the background node rather than leaving the
		// previous image.
		_background.Texture = background;
		_background.Visible = background != null;
		foreach (var button in _ringButtons)
		{
			button.Visible = showRing;
		}
		_exportDemo.SetVisible(showExport);
		// The state's integer value is passed as the transition target, together with which groups
		// should be visible.
		_panelMotion.TransitionTo(
			(int)state,
			_background,
			_ringButtons,
			showRing,
			FindRequiredDescendant<TextureRect>("ExportDialog"),
			showExport);
		// In Export the photo button is disabled, unfocusable and passes mouse input through, and
		// the shell's ring toggle is turned off, so the ring cannot open over the dialog.
		_photoRingButton.Disabled = showExport;
		_surfaceShell.SetRingEnabled(!showExport);
		_photoRingButton.FocusMode = showExport ? Control.FocusModeEnum.None : Control.FocusModeEnum.All;
		_photoRingButton.MouseFilter = showExport ? Control.MouseFilterEnum.Ignore : Control.MouseFilterEnum.Stop;
		// The focus neighbors are rebuilt before focus moves, so the focus target already has its
		// new chain.
		ConfigureFocusOrder(state);
		if (moveFocus)
		{
			Control focusTarget = _photoRingButton;
			switch (state)
			{
				case ImageDetailVisualState.Ring:
					focusTarget = _favoriteButton;
					break;
				case ImageDetailVisualState.Export:
					// Export focuses the Png button; Clean keeps the photo button as the default
					// target.
					focusTarget = _formatButtons[0];
					break;
			}
			focusTarget.GrabFocus();
		}
	}

	private void ConfigureFocusOrder(ImageDetailVisualState state)
	{
		// Each state has its own cycle of focusable controls, always ending with the back button.
		Control[] order = state switch
		{
			ImageDetailVisualState.Ring => [_photoRingButton, _favoriteButton, _exportButton, _backButton],
			ImageDetailVisualState.Export => [_formatButtons[0], _formatButtons[1], _formatButtons[2], _formatButtons[3], _exportButtons[4], _exportButtons[5], _exportFavoriteButton, _backButton],
			_ => [_photoRingButton, _backButton]
		};
		for (var index = 0; index < order.Length; index++)
		{
			var current = order[index];
			// The indexes wrap, so the first control's previous is the last one. For the two-item
			// Clean order, the photo and back buttons point to each other both ways.
			var previous = order[(index - 1 + order.Length) % order.Length];
			var next = order[(index + 1) % order.Length];
			current.FocusPrevious = current.GetPathTo(previous);
			current.FocusNext = current.GetPathTo(next);
		}
		// Passes the last and first controls of the cycle to the shell so its own focus chain
		// joins this one.
		_surfaceShell.ExtendFocusChain(order[^1], order[0]);
	}

	/// <summary>
	/// Unlike Escape, the back action leaves Ring straight for the main screen; only Export steps
	/// back to Ring.
	/// </summary>
	private void HandleBackRequested()
	{
		if (VisualState == ImageDetailVisualState.Export)
		{
			ApplyVisualState(ImageDetailVisualState.Ring, true);
		}
		else
		{
			RequestReturnToMain();
		}
	}

	private void RequestReturnToMain() => RequestIntent(MainScreenIntentKind.ReturnToMain);
}
