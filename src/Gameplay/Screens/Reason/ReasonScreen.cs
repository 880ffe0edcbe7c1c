/*
 * Lets the player move received story cards from a filtered tray onto a board of category and
 * column slots, link placed cards in pairs, and claim the rewards that waiting links unlock, all
 * through the IReasoningSession given to Configure. A seven-card sidebar carousel shows the
 * filtered unplaced stories around _sidebarIndex. Cards reach the board by pointer drag (press,
 * move past a threshold, release) or by keyboard placement (M, arrows, Enter), and two clicks on
 * placed cards toggle a link. After a session change, RefreshFromStoryState rebuilds the sidebar,
 * board cards, reward preview, focus chain and tutorial in that order. Configure may run before or
 * after _Ready, because subscription and refreshing wait for _isReady. A step-based guide overlay
 * follows placements and links, persists its step through a save callback, and holds a failed save
 * as pending until the player retries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Audio;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.Reason.Motion;
using MisaDex.Gameplay.Story;
using Godot;

namespace MisaDex.Gameplay.Screens.Reason;

public partial class ReasonScreen : MainScreenBase
{
    public static readonly Vector2 DesignSize = new(2560, 1440);
    public const string BackgroundAssetKey = "ui.screen.reason.background";
    public const string EvidenceShuffleFocusAssetKey = "ui.screen.reason.evidence_shuffle.focus";
    public static readonly Rect2 GlassBounds = new(260, 160, 2005, 1065);
    public static readonly Rect2 GraphBounds = ReasonBoardLayout.GraphBounds;
    public static readonly Vector2 GraphCardSize = ReasonBoardLayout.CardSize;
    public const int EvidenceCount = 16;
    /// <summary>
    /// Seven sidebar cards: the middle one (index 3) is the only interactive, draggable card, and
    /// the others show up to three stories before and after it.
    /// </summary>
    public const int SidebarSlotCount = 7;
    /// <summary>
    /// Tray area in this control's local coordinates. Wheel events and tray drops are tested
    /// against it after ToLocalPosition converts the viewport position, and the guide also
    /// highlights it.
    /// </summary>
    public static readonly Rect2 SidebarInteractionBounds = new(408, 410, 340, 812);
    /// <summary>
    /// Repeated wheel steps in the same direction are ignored within this window, while a change of
    /// direction passes at once; see TryShiftSidebarFromWheel.
    /// </summary>
    internal const ulong SidebarWheelThrottleMilliseconds = 160;
    /// <summary>
    /// Distance the pointer must move from the press before a pressed card becomes a drag. Shorter
    /// movement leaves the press as an ordinary click.
    /// </summary>
    internal const float PointerDragStartThresholdPixels = 8f;

    /// <summary>
    /// Accent colour passed to every sidebar card.
    /// </summary>
    private static readonly Color HumanColor = new(0.08f, 0.83f, 1f, 0.98f);
    private static readonly Color TechnologyColor = new(0.67f, 0.72f, 0.75f, 0.98f);
    private static readonly Color ResourcesColor = new(1f, 0.65f, 0.08f, 0.98f);
    private static readonly Color NatureColor = new(0.62f, 0.93f, 0.02f, 0.98f);
    /// <summary>
    /// Accent passed to board cards, which show it when they are the selected start of a link.
    /// </summary>
    private static readonly Color ConnectionSelectionColor = new(1f, 0.86f, 0.18f, 1f);
    /// <summary>
    /// One entry per sidebar slot from top to bottom, giving bounds, frame asset and content
    /// rotation. Sizes shrink away from the centre slot and rotation runs from 6 to -6 degrees,
    /// which curves the carousel.
    /// </summary>
    private static readonly SidebarSlot[] SidebarSlots =
    [
        new(new Rect2(508.835f, 414, 138.33f, 79.58f), "ui.screen.reason.evidence_shuffle.window01.frame", 6),
        new(new Rect2(495.5f, 501.58f, 165, 96.23f), "ui.screen.reason.evidence_shuffle.window02.frame", 4),
        new(new Rect2(478, 607.81f, 200, 113.19f), "ui.screen.reason.evidence_shuffle.window03.frame", 2),
        new(new Rect2(438, 737, 280, 155.56f), "ui.screen.reason.evidence_shuffle.window04.frame", 0),
        new(new Rect2(478, 908.56f, 200, 113.19f), "ui.screen.reason.evidence_shuffle.window05.frame", -2),
        new(new Rect2(495.5f, 1031.75f, 165, 96.23f), "ui.screen.reason.evidence_shuffle.window06.frame", -4),
        new(new Rect2(512, 1135.98f, 132, 79.58f), "ui.screen.reason.evidence_shuffle.window07.frame", -6)
    ];

    /// <summary>
    /// Board cards keyed by story id, one for each placement whose story is among the received
    /// stories. RefreshBoardCards clears and refills this same instance, which is also handed to
    /// the connection layer and motion controller.
    /// </summary>
    private readonly Dictionary<string, ReasonEvidenceCardButton> _graphCards = new(StringComparer.Ordinal);
    /// <summary>
    /// The seven sidebar cards created once in BuildSidebarCards; RefreshSidebar only reconfigures,
    /// shows and hides them.
    /// </summary>
    private readonly List<ReasonEvidenceCardButton> _sidebarCards = new();
    /// <summary>
    /// Filter buttons paired with their handlers so _ExitTree can detach exactly those delegates.
    /// The list order is the focus order of the filter row, and the first entry (All) is Enter's
    /// last-resort focus target.
    /// </summary>
    private readonly List<(Button Button, Action Handler)> _filterBindings = new();
    /// <summary>
    /// One reward card per unreceived reward, keyed by reward story id.
    /// </summary>
    private readonly Dictionary<string, RewardPreviewEntry> _rewardEntries = new(StringComparer.Ordinal);
    private IReasoningSession? _reasoningSession;
    /// <summary>
    /// These node references are filled in _Ready and used only after it.
    /// </summary>
    private ReasonGraphViewport _graphViewport = null!;
    private ReasonBoardDropSurface _boardDropSurface = null!;
    private ReasonConnectionLayer _connectionLayer = null!;
    private ReasonConnectionMotionController _connectionMotion = null!;
    private Control _dragPreviewLayer = null!;
    private ReceiverSurfaceShell _surfaceShell = null!;
    private TextureRect _shuffleFocus = null!;
    private Button _autoFitButton = null!;
    private Button _zoomOutButton = null!;
    private Button _zoomInButton = null!;
    /// <summary>
    /// Last board card that received focus. Zoom buttons keep it in view, and it is reset whenever
    /// the board cards are rebuilt.
    /// </summary>
    private ReasonEvidenceCardButton? _lastFocusedGraphCard;
    /// <summary>
    /// Placed story chosen as the first end of a link; null while no link selection is in progress.
    /// </summary>
    private string? _connectionStartStoryId;
    /// <summary>
    /// Story moved by keyboard placement, set together with _keyboardTarget.
    /// </summary>
    private string? _keyboardMoveStoryId;
    private bool _placementConfirmPressed;
    /// <summary>
    /// Card pressed with the pointer but not yet dragged; _Input promotes it to a drag or clears it
    /// on release.
    /// </summary>
    private ReasonEvidenceCardButton? _pointerDragCandidate;
    private Vector2 _pointerPressViewportPosition;
    private Control? _pointerDragPreview;
    /// <summary>
    /// Non-null exactly while a pointer drag runs, and IsPointerStoryDragging reads it.
    /// </summary>
    private string? _pointerDragStoryId;
    /// <summary>
    /// Slot highlighted during keyboard placement. Null means no placement is active, so
    /// HandleKeyboardPlacement lets keys through.
    /// </summary>
    private StoryReasonSlot? _keyboardTarget;
    /// <summary>
    /// Index, in the filtered tray list, of the story shown in the centre sidebar slot.
    /// </summary>
    private int _sidebarIndex;
    /// <summary>
    /// Time and direction of the last wheel step that moved the tray, used by the throttle; null
    /// means the next step always passes.
    /// </summary>
    private ulong? _lastSidebarWheelTicks;
    private int _lastSidebarWheelDirection;
    /// <summary>
    /// Set at the end of _Ready. Until then the refresh methods return early, so state set by
    /// Configure or RestoreViewState is applied later.
    /// </summary>
    private bool _isReady;
    /// <summary>
    /// Guards against subscribing twice to, or unsubscribing twice from, the same session.
    /// </summary>
    private bool _managerSubscribed;
    private StoryThumbnailRenderer _thumbnailRenderer = null!;
    private Control _typeFilters = null!;
    private Control _scanFilters = null!;
    /// <summary>
    /// Which filter row is shown: Types, Models (the scan row), or neither for Root.
    /// </summary>
    private ReasonFilterMenu _filterMenu = ReasonFilterMenu.Root;
    private Label _trayEmptyState = null!;
    private Label _connectionError = null!;
    private Control _rewardPreview = null!;
    private ReasonTutorialOverlay _tutorial = null!;
    /// <summary>
    /// Persists guide progress. While it is null the guide shows only during a replay.
    /// </summary>
    private Action<ReasonTutorialStep, bool>? _saveTutorial;
    /// <summary>
    /// _tutorialStep is the step on screen; _savedTutorialStep is the last persisted one, which
    /// dismissing the reward hint re-saves.
    /// </summary>
    private ReasonTutorialStep _tutorialStep;
    private ReasonTutorialStep _savedTutorialStep;
    private bool _rewardHintSeen;
    private bool _tutorialActive;
    private bool _tutorialReplay;
    private bool _showRewardHint;
    /// <summary>
    /// Step and hint flag whose save failed; while set, the guide shows the retry prompt.
    /// </summary>
    private ReasonTutorialStep? _pendingTutorialStep;
    private bool _pendingHintSeen;

    /// <summary>
    /// True while any reward card is still playing its motion.
    /// </summary>
    internal bool IsRewardPreviewAnimating => _rewardEntries.Values.Any(entry => entry.Motion.IsPlaying);

    public ReasonTrayFilter SelectedTrayFilter { get; private set; } = ReasonTrayFilter.All;
    public ReasonScanFilter SelectedScanFilter { get; private set; } = ReasonScanFilter.All;

    /// <summary>
    /// Stores the centre story id next to the index so RestoreViewState can find the same story
    /// after the tray list has shifted.
    /// </summary>
    public ViewState CaptureViewState() => new(
        SelectedTrayFilter,
        SelectedScanFilter,
        _sidebarIndex,
        SidebarCenterEvidenceId,
        _filterMenu);

    public void RestoreViewState(ViewState state)
    {
        ArgumentNullException.ThrowIfNull(state);
        SelectedTrayFilter = state.Filter;
        SelectedScanFilter = state.ScanFilter;
        _filterMenu = state.Menu;
        // Prefers the saved story's current position: if the saved index was 5 and that story now
        // sits at 2, the index becomes 2. If the story is gone, the saved index is used and
        // RefreshSidebar clamps it.
        int restoredIndex = GetFilteredTrayStories().ToList()
            .FindIndex(story => story.Id == state.StoryId);
        _sidebarIndex = restoredIndex >= 0 ? restoredIndex : state.Index;
        // Before _Ready the values are only stored, and _Ready's first refresh applies them.
        if (_isReady)
        {
            RefreshSidebar();
            UpdateFocusOrder();
        }
    }

    /// <summary>
    /// Returns unplaced stories in session order, narrowed by the current filters; without a
    /// session the list is empty.
    /// </summary>
    internal IReadOnlyList<StorySignalDefinition> GetFilteredTrayStories()
    {
        IReadOnlyList<StorySignalDefinition> unplaced = _reasoningSession?.GetUnplacedStories()
            ?? Array.Empty<StorySignalDefinition>();
        // Favorites ignores the scan filter and keeps the unplaced order, dropping stories not in
        // the favorite set.
        if (SelectedTrayFilter == ReasonTrayFilter.Favorites)
        {
            HashSet<string> favorites = (_reasoningSession?.GetFavoriteStories()
                ?? Array.Empty<StorySignalDefinition>()).Select(story => story.Id).ToHashSet(StringComparer.Ordinal);
            return unplaced.Where(story => favorites.Contains(story.Id)).ToArray();
        }
        // Scan keeps model stories and narrows them to scenes or props; All, and any other value,
        // keeps every unplaced story.
        return unplaced.Where(story => SelectedTrayFilter switch
        {
            ReasonTrayFilter.Image => story.Kind == StorySignalKind.Image,
            ReasonTrayFilter.Video => story.Kind == StorySignalKind.Video,
            ReasonTrayFilter.Scan => story.Kind == StorySignalKind.Model && SelectedScanFilter switch
            {
                ReasonScanFilter.Scene => !story.IsPropCard,
                ReasonScanFilter.Prop => story.IsPropCard,
                _ => true
            },
            _ => true
        }).ToArray();
    }

    private void BindTrayFilters()
    {
        _typeFilters = GetNode<Control>("TrayFilters/Types");
        _scanFilters = GetNode<Control>("TrayFilters/ScanFilters");
        _trayEmptyState = GetNode<Label>("TrayEmptyState");
        // All shows the Types row, and Favorites returns to Root, which hides both filter rows.
        Bind("Scope/AllButton", () => SetTrayFilter(ReasonTrayFilter.All, ReasonScanFilter.All, ReasonFilterMenu.Types));
        Bind("Scope/FavoritesButton", () => SetTrayFilter(ReasonTrayFilter.Favorites, ReasonScanFilter.All, ReasonFilterMenu.Root));
        // Button node names are built from enum names, for example Types/ImageButton, so renaming
        // an enum member also needs the node renamed.
        foreach (ReasonTrayFilter filter in new[] { ReasonTrayFilter.Image, ReasonTrayFilter.Video, ReasonTrayFilter.Scan })
        {
            // C# gives each foreach iteration its own variable, so each lambda keeps its own
            // filter.
            Bind($"Types/{filter}Button", () => SetTrayFilter(
                filter,
                ReasonScanFilter.All,
                filter == ReasonTrayFilter.Scan ? ReasonFilterMenu.Models : ReasonFilterMenu.Types));
        }
        // Back only swaps the row and keeps the current filters. Focus goes to the Scan button
        // because the Back button has just been hidden.
        Bind("ScanFilters/BackButton", () =>
        {
            _filterMenu = ReasonFilterMenu.Types;
            RefreshTrayFilters(GetFilteredTrayStories().Count);
            UpdateFocusOrder();
            _typeFilters.GetNode<Button>("ScanButton").GrabFocus();
        });
        // Local helper: it subscribes the handler and records the pair for unbinding in _ExitTree.
        void Bind(string path, Action handler)
        {
            Button button = GetNode<Button>($"TrayFilters/{path}");
            button.Pressed += handler;
            _filterBindings.Add((button, handler));
        }
        foreach (ReasonScanFilter filter in new[] { ReasonScanFilter.Scene, ReasonScanFilter.Prop })
        {
            Bind($"ScanFilters/{filter}Button", () => SetTrayFilter(ReasonTrayFilter.Scan, filter, ReasonFilterMenu.Models));
        }
    }

    /// <summary>
    /// Applies a filter and menu choice from a filter button, then refreshes the tray and the focus
    /// chain.
    /// </summary>
    private void SetTrayFilter(ReasonTrayFilter filter, ReasonScanFilter scanFilter, ReasonFilterMenu menu)
    {
        RecordInteraction("tray_filter", filter.ToString(), scanFilter.ToString());
        // Drags and keyboard placement are cancelled because the card being moved may leave the
        // filtered tray.
        CancelPointerStoryDrag();
        CancelKeyboardPlacement();
        // The position resets only when a filter really changes, so pressing the active filter
        // again keeps the tray where it was.
        if (SelectedTrayFilter != filter || SelectedScanFilter != scanFilter)
        {
            _sidebarIndex = 0;
            _lastSidebarWheelTicks = null;
        }
        // Focus is read before the refresh because switching the menu can hide the focused button.
        Control? focused = GetViewport().GuiGetFocusOwner();
        bool filterFocused = focused is not null && (_typeFilters.IsAncestorOf(focused) || _scanFilters.IsAncestorOf(focused));
        SelectedTrayFilter = filter;
        SelectedScanFilter = scanFilter;
        _filterMenu = menu;
        RefreshSidebar();
        UpdateFocusOrder();
        // If the focused filter button was hidden, focus moves to Back in the Models row or to
        // All, so it does not stay on an invisible control.
        if (filterFocused && !focused!.IsVisibleInTree())
        {
            GetNode<Button>(menu == ReasonFilterMenu.Models
                ? "TrayFilters/ScanFilters/BackButton"
                : "TrayFilters/Scope/AllButton").GrabFocus();
        }
    }

    /// <summary>
    /// Syncs row visibility, toggle states and the empty message. SetPressedNoSignal sets the
    /// toggles without raising Pressed, which would call SetTrayFilter again.
    /// </summary>
    private void RefreshTrayFilters(int count)
    {
        _typeFilters.Visible = _filterMenu == ReasonFilterMenu.Types;
        _scanFilters.Visible = _filterMenu == ReasonFilterMenu.Models;
        GetNode<Button>("TrayFilters/Scope/AllButton").SetPressedNoSignal(SelectedTrayFilter != ReasonTrayFilter.Favorites);
        GetNode<Button>("TrayFilters/Scope/FavoritesButton").SetPressedNoSignal(SelectedTrayFilter == ReasonTrayFilter.Favorites);
        foreach (ReasonTrayFilter filter in new[] { ReasonTrayFilter.Image, ReasonTrayFilter.Video, ReasonTrayFilter.Scan })
        {
            _typeFilters.GetNode<Button>($"{filter}Button")
                .SetPressedNoSignal(filter == SelectedTrayFilter);
        }
        foreach (ReasonScanFilter filter in new[] { ReasonScanFilter.Scene, ReasonScanFilter.Prop })
        {
            _scanFilters.GetNode<Button>($"{filter}Button").SetPressedNoSignal(filter == SelectedScanFilter);
        }
        // count is the filtered tray count, so the message also shows when only the filter empties
        // the tray.
        _trayEmptyState.Visible = count == 0;
        _trayEmptyState.Text = SelectedTrayFilter == ReasonTrayFilter.Favorites ? "NO UNPLACED FAVORITES"
            : SelectedTrayFilter == ReasonTrayFilter.Scan && SelectedScanFilter == ReasonScanFilter.Prop ? "NO UNPLACED PROPS" : "NO UNPLACED CARDS";
    }

    /// <summary>
    /// Instantiated for both sidebar and board cards.
    /// </summary>
    [Export] public PackedScene EvidenceCardScene { get; set; } = null!;
    [Export] public PackedScene RewardCardScene { get; set; } = null!;
    [Export] public Texture2D? ImageThumbnail { get; set; }
    [Export] public Texture2D? VideoThumbnail { get; set; }
    [Export] public Texture2D? ScanThumbnail { get; set; }

    public override MainScreenId ScreenId => MainScreenId.Reason;
    public string? SelectedEvidenceId => _connectionStartStoryId;
    /// <summary>
    /// The centre card's story id, or null when the centre slot is hidden; index 3 is the middle of
    /// seven.
    /// </summary>
    public string? SidebarCenterEvidenceId => _sidebarCards.Count == SidebarSlotCount && _sidebarCards[3].Visible
        ? _sidebarCards[3].EvidenceId
        : null;
    /// <summary>
    /// Reports the minimum zoom before the viewport exists.
    /// </summary>
    public int ZoomPercent => _graphViewport?.ZoomPercent ?? ReasonGraphViewport.MinZoomPercent;
    public int GraphCardCount => _graphCards.Count;
    public int SidebarCardCount => _sidebarCards.Count(card => card.Visible);
    public int UnplacedStoryCount => _reasoningSession?.GetUnplacedStories().Count ?? 0;
    public int ConnectionCount => _reasoningSession?.Connections.Count ?? 0;
    public bool IsPointerStoryDragging => _pointerDragStoryId is not null;

    /// <summary>
    /// Switching sessions cancels every drag, placement and link selection and drops the guide's
    /// saver and replay state, so ConfigureTutorial has to follow to keep guide progress persisted.
    /// </summary>
    public void Configure(IReasoningSession reasoningSession)
    {
        ArgumentNullException.ThrowIfNull(reasoningSession);
        CancelPointerStoryDrag();
        CancelKeyboardPlacement();
        _placementConfirmPressed = false;
        _connectionStartStoryId = null;
        // Unsubscribes from the old session before it is replaced; the flag keeps this to one
        // removal.
        UnsubscribeManager();
        _reasoningSession = reasoningSession;
        _saveTutorial = null;
        _tutorialReplay = false;
        _pendingTutorialStep = null;
        _tutorial?.Close();
        // Before _Ready only the session is stored, and _Ready subscribes and refreshes.
        if (_isReady)
        {
            SubscribeManager();
            RefreshFromStoryState();
        }
    }

    public override void _Ready()
    {
        // The thumbnail renderer is added as a child so it lives and is freed with this screen.
        _thumbnailRenderer = new StoryThumbnailRenderer();
        AddChild(_thumbnailRenderer);
        LoadTextureOrHide("Background", BackgroundAssetKey);
        TextureRect background = GetNode<TextureRect>("Background");
        _graphViewport = this.FindRequiredDescendant<ReasonGraphViewport>("GraphViewport");
        TextureRect boardBackground = GetNode<TextureRect>("GraphViewport/GraphPage/BoardBackground");
        // The board background is the screen background cut to GraphBounds, so the board lines up
        // with the art beneath it. It is skipped when the background did not load.
        if (background.Texture is not null)
            boardBackground.Texture = new AtlasTexture { Atlas = background.Texture, Region = GraphBounds, FilterClip = true };
        LoadSplitArtwork();
        LoadTextureOrHide("EvidenceShuffleFocus", EvidenceShuffleFocusAssetKey);
        _boardDropSurface = this.FindRequiredDescendant<ReasonBoardDropSurface>("DropSurface");
        _connectionLayer = this.FindRequiredDescendant<ReasonConnectionLayer>("Connections");
        _connectionMotion = this.FindRequiredDescendant<ReasonConnectionMotionController>("ConnectionMotion");
        // The motion controller gets the same dictionary instance that RefreshBoardCards clears
        // and refills.
        _connectionMotion.Bind(_connectionLayer, _graphCards);
        _connectionError = GetNode<Label>("ConnectionError");
        _rewardPreview = GetNode<Control>("RewardPreview");
        _dragPreviewLayer = this.FindRequiredDescendant<Control>("DragPreviewLayer");
        _surfaceShell = this.FindRequiredDescendant<ReceiverSurfaceShell>("SurfaceShell");
        _shuffleFocus = this.FindRequiredDescendant<TextureRect>("EvidenceShuffleFocus");
        _autoFitButton = this.FindRequiredDescendant<Button>("AutoFitButton");
        _zoomOutButton = this.FindRequiredDescendant<Button>("ZoomOutButton");
        _zoomInButton = this.FindRequiredDescendant<Button>("ZoomInButton");
        // Sidebar cards, filter bindings and the tutorial must exist before RefreshFromStoryState
        // and UpdateFocusOrder read them.
        BuildSidebarCards();
        BindTrayFilters();
        BindTutorial();
        _surfaceShell.BackRequested += RequestReturnToMain;
        _autoFitButton.Pressed += HandleAutoFit;
        _zoomOutButton.Pressed += HandleZoomOut;
        _zoomInButton.Pressed += HandleZoomIn;
        _graphViewport.ViewChanged += RefreshZoomControls;
        // Set only after every node is found; subscription and the first refresh come right after.
        _isReady = true;
        SubscribeManager();
        RefreshFromStoryState();
        RefreshZoomControls();
    }

    /// <summary>
    /// Probes the header title asset first. If the registry reports it not ready (matched by that
    /// exact message), all split artwork keeps its scene defaults; other exceptions propagate.
    /// </summary>
    private void LoadSplitArtwork()
    {
        try { AssetRegistry.Instance.GetRequiredAsset("ui.screen.reason.header.title"); }
        catch (InvalidOperationException ex) when (ex.Message == "Asset key is not ready: ui.screen.reason.header.title") { return; }
        LoadTextureOrHide("HeaderTitle", "ui.screen.reason.header.title");
        LoadTextureOrHide("HeaderSubtitle", "ui.screen.reason.header.subtitle");
        LoadTextureOrHide("HistoryCaption", "ui.screen.reason.history.caption");
        // Loads four dimension tracks and nodes: Track1 to Track4 with keys d1 to d4.
        for (int index = 1; index <= 4; index++)
        {
            LoadTextureOrHide($"Track{index}", $"ui.screen.reason.dimension.d{index}.track.frame");
            LoadTextureOrHide($"Dimension{index}", $"ui.screen.reason.dimension.d{index}.node");
        }
    }

    /// <summary>
    /// Reward cards appear without their entrance motion. Focus goes to the centre sidebar card,
    /// else the first board card, else the All filter button.
    /// </summary>
    public override void Enter()
    {
        RefreshRewardPreview(animate: false);
        Control? centerCard = GetSidebarCenterCard();
        centerCard?.GrabFocus();
        if (centerCard is null)
            (_graphCards.Values.FirstOrDefault() as Control ?? _filterBindings[0].Button).GrabFocus();
        EnterTutorial();
    }

    /// <summary>
    /// Rewards are cleared here and rebuilt on the next Enter, and every in-progress interaction
    /// ends.
    /// </summary>
    public override void Exit()
    {
        ExitTutorial();
        ClearRewardPreview();
        _connectionMotion?.Cancel();
        CancelPointerStoryDrag();
        CancelKeyboardPlacement();
        _placementConfirmPressed = false;
    }

    /// <summary>
    /// Gets only keys the GUI and _Input left unhandled; Escape during keyboard placement is
    /// already consumed in _Input.
    /// </summary>
    public override void _UnhandledInput(InputEvent @event)
    {
        if (@event is InputEventKey { Pressed: true, Echo: false } key)
        {
            // M starts keyboard placement for the focused card, whether it sits on the board or in
            // the tray.
            if (key.Keycode == Key.M && GetViewport().GuiGetFocusOwner() is ReasonEvidenceCardButton card
                && !string.IsNullOrWhiteSpace(card.EvidenceId))
            {
                BeginKeyboardPlacement(card.EvidenceId);
                GetViewport().SetInputAsHandled();
            }
            // The first Escape drops a pending link selection, and the next leaves the screen.
            if (key.Keycode == Key.Escape)
            {
                if (_connectionStartStoryId is not null)
                {
                    _connectionStartStoryId = null;
                    RefreshConnectionSelection();
                }
                else
                    RequestReturnToMain();
                GetViewport().SetInputAsHandled();
            }
        }
    }

    /// <summary>
    /// Placement keys are taken here, before the GUI, where arrows would move focus and Enter would
    /// press the focused card again. A card press becomes a pointer drag once the pointer has moved
    /// PointerDragStartThresholdPixels; the release drops it. The wheel over the tray browses it.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // HandleKeyboardPlacement returns false when no placement is active, so those keys reach
        // the GUI. Echo events are included, so a held arrow keeps moving the target.
        if (@event is InputEventKey { Pressed: true } key && HandleKeyboardPlacement(key.Keycode))
            GetViewport().SetInputAsHandled();
        else if (@event is InputEventMouseMotion motion)
        {
            // For a press at (100,100), motion to (105,105) is about 7.07 px and stays a click,
            // while (106,106) is about 8.49 px and starts the drag. Without a drag,
            // UpdatePointerStoryDrag returns at once.
            if (_pointerDragCandidate is not null
                && motion.Position.DistanceTo(_pointerPressViewportPosition) >= PointerDragStartThresholdPixels)
                StartPointerStoryDrag(_pointerDragCandidate, motion.Position);
            else
                UpdatePointerStoryDrag(motion.Position);
        }
        else if (@event is InputEventMouseButton { ButtonIndex: MouseButton.Left, Pressed: false } release)
        {
            // The release still reaches the GUI, so the pressed card ends its own press.
            _pointerDragCandidate = null;
            if (IsPointerStoryDragging) DropPointerStory(release.Position);
        }
        else if (@event is InputEventMouseButton { Pressed: true, ButtonIndex: MouseButton.WheelUp or MouseButton.WheelDown } wheel
            && SidebarInteractionBounds.HasPoint(ToLocalPosition(this, wheel.Position)))
        {
            // Wheel up moves to the earlier story. The event is marked handled so it goes no
            // further.
            TryShiftSidebarFromWheel(wheel.ButtonIndex == MouseButton.WheelUp ? -1 : 1, Time.GetTicksMsec());
            GetViewport().SetInputAsHandled();
        }
    }

    /// <summary>
    /// A drop on a board slot places the card there; a board card dropped on the tray goes back to
    /// the tray. Anywhere else the drag just ends.
    /// </summary>
    private void DropPointerStory(Vector2 viewportPosition)
    {
        // The id is read before CancelPointerStoryDrag clears it.
        string storyId = _pointerDragStoryId!;
        // The slot is null when the pointer is outside the visible viewport or the board, or when
        // the layout has no slot there.
        StoryReasonSlot? slot = TryResolveBoardPosition(viewportPosition, out Vector2 boardPosition)
            ? ReasonBoardLayout.GetSlotAt(boardPosition) : null;
        bool overTray = SidebarInteractionBounds.HasPoint(ToLocalPosition(this, viewportPosition));
        // The drag preview and drop highlight are removed before placement rebuilds the board.
        CancelPointerStoryDrag();
        if (slot is { } target)
            TryPlaceStoryAt(storyId, target);
        else if (overTray && _reasoningSession!.Placements.ContainsKey(storyId))
            TryReturnStoryToTray(storyId);
    }

    /// <summary>
    /// On an IO or access failure it shows MOVE NOT SAVED and leaves the board as it was; other
    /// exceptions propagate.
    /// </summary>
    private bool TryReturnStoryToTray(string storyId)
    {
        try { _reasoningSession!.ReturnStoryToTray(storyId); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowSaveError("MOVE"); return false; }
        _connectionStartStoryId = null;
        RefreshFromStoryState();
        return true;
    }

    /// <summary>
    /// The null checks cover nodes that _Ready did not reach.
    /// </summary>
    public override void _ExitTree()
    {
        UnbindTutorial();
        ClearRewardPreview();
        _connectionMotion?.Cancel();
        CancelPointerStoryDrag();
        UnsubscribeManager();
        foreach ((Button button, Action handler) in _filterBindings) button.Pressed -= handler;
        _filterBindings.Clear();
        // Board cards are unbound and freed immediately.
        ClearGraphCards();
        // UnbindCard also removes DetailRequested, which only sidebar cards subscribe to.
        foreach (ReasonEvidenceCardButton card in _sidebarCards) UnbindCard(card);
        if (_surfaceShell is not null) _surfaceShell.BackRequested -= RequestReturnToMain;
        if (_autoFitButton is not null)
        {
            _autoFitButton.Pressed -= HandleAutoFit;
            _zoomOutButton.Pressed -= HandleZoomOut;
            _zoomInButton.Pressed -= HandleZoomIn;
        }
        if (_graphViewport is not null) _graphViewport.ViewChanged -= RefreshZoomControls;
    }

    /// <summary>
    /// changed is computed before PlaceStory, because afterwards the session already holds the new
    /// slot. A card dropped on its own slot, such as Human column 2 onto Human column 2, does not
    /// advance the guide. Session exceptions propagate; TryPlaceStoryAt catches IO ones.
    /// </summary>
    internal StoryPlacementChange PlaceStoryAt(string storyId, StoryReasonSlot slot)
    {
        EnsureConfigured();
        bool changed = !_reasoningSession!.Placements.TryGetValue(storyId, out StoryReasonSlot oldSlot) || oldSlot != slot;
        StoryPlacementChange change = _reasoningSession.PlaceStory(storyId, slot);
        _connectionStartStoryId = null;
        RefreshFromStoryState();
        if (changed) TutorialPlacementSaved();
        return change;
    }

    private bool TryPlaceStoryAt(string storyId, StoryReasonSlot slot)
    {
        try
        {
            PlaceStoryAt(storyId, slot);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            ShowSaveError("MOVE");
            return false;
        }
    }

    /// <summary>
    /// Reuses the connection error label, showing for example "LINK" over "NOT SAVED".
    /// </summary>
    private void ShowSaveError(string action)
    {
        _connectionError.Text = action + "\nNOT SAVED";
        _connectionError.Show();
    }

    /// <summary>
    /// Two-click link state machine: the first card is selected, clicking it again cancels, and a
    /// different card toggles the link between the pair.
    /// </summary>
    internal void SelectPlacedStory(string storyId)
    {
        EnsureConfigured();
        if (!_reasoningSession!.Placements.ContainsKey(storyId))
            throw new InvalidOperationException($"Story is not placed on the Reason board: {storyId}");
        if (_connectionStartStoryId is null)
        {
            RecordInteraction("connection_select", "selected", storyId);
            _connectionStartStoryId = storyId;
        }
        else if (string.Equals(_connectionStartStoryId, storyId, StringComparison.Ordinal))
        {
            RecordInteraction("connection_select", "cancelled", storyId);
            _connectionStartStoryId = null;
        }
        else
        {
            string firstStoryId = _connectionStartStoryId;
            // Snapshot of the tray order; if the toggle changes the unplaced list, the carousel
            // restarts at its first story.
            string[] orderBefore = _reasoningSession.GetUnplacedStories().Select(story => story.Id).ToArray();
            bool connected;
            try { connected = _reasoningSession.ToggleConnection(firstStoryId, storyId); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { ShowSaveError("LINK"); return; }
            _connectionStartStoryId = null;
            // finalLink means the board had cards but the session now has no placements. The
            // clicked card's own signal is still running, so the cards are queued for deletion
            // rather than freed at once.
            bool finalLink = _graphCards.Count > 0 && _reasoningSession.Placements.Count == 0;
            if (finalLink)
            {
                CancelPointerStoryDrag();
                CancelKeyboardPlacement();
                RefreshBoardCards(deferFree: true);
            }
            if (finalLink || !orderBefore.SequenceEqual(_reasoningSession.GetUnplacedStories().Select(story => story.Id)))
            {
                _sidebarIndex = 0;
                _lastSidebarWheelTicks = null;
                RefreshSidebar();
                UpdateFocusOrder();
            }
            RefreshRewardPreview(animate: true);
            // Rebinds the lines to the updated connection list and the current cards.
            _connectionLayer.Bind(_reasoningSession.Connections, _graphCards);
            if (finalLink)
            {
                // With the board now empty, focus goes to the first reward card, else to the
                // centre sidebar card.
                Control? focusCard = (Control?)_rewardEntries.Values.FirstOrDefault()?.Card ?? GetSidebarCenterCard();
                focusCard?.GrabFocus();
            }
            else
            {
                // Otherwise the changed link between the two stories is animated, with connected
                // saying whether it was added or removed.
                _connectionMotion.PlayConnectionChanged(firstStoryId, storyId, connected);
            }
            if (connected) TutorialLinkSaved();
            RefreshTutorial();
        }
        // Reapplies the highlight so the cleared or new selection shows on the board.
        RefreshConnectionSelection();
    }

    /// <summary>
    /// Creates SidebarCard01 to SidebarCard07, hidden until RefreshSidebar configures them. Only
    /// these cards subscribe to DetailRequested.
    /// </summary>
    private void BuildSidebarCards()
    {
        Control parent = this.FindRequiredDescendant<Control>("SidebarCards");
        for (int index = 0; index < SidebarSlotCount; index++)
        {
            ReasonEvidenceCardButton card = EvidenceCardScene.Instantiate<ReasonEvidenceCardButton>();
            card.Name = $"SidebarCard{index + 1:00}";
            card.Visible = false;
            parent.AddChild(card);
            BindCard(card);
            card.DetailRequested += HandleDetailRequested;
            _sidebarCards.Add(card);
        }
    }

    /// <summary>
    /// The sidebar and board are rebuilt before UpdateFocusOrder so the chain sees the final cards;
    /// the guide runs last because its texts read placement counts.
    /// </summary>
    private void RefreshFromStoryState()
    {
        if (!_isReady) return;
        RefreshSidebar();
        RefreshBoardCards();
        RefreshRewardPreview(animate: false);
        UpdateFocusOrder();
        RefreshTutorial();
    }

    /// <summary>
    /// If the reward hint is showing, claiming a reward also dismisses it, saving the stored step
    /// with the hint marked as seen.
    /// </summary>
    private void HandleRewardSelected(SignalPreviewCardButton card)
    {
        if (card.Signal is { } signal)
        {
            if (_showRewardHint) CommitTutorial(_savedTutorialStep, true);
            RequestIntent(MainScreenIntentKind.ReceiveReasoningReward, signal);
        }
    }

    private void ClearRewardPreview()
    {
        foreach (RewardPreviewEntry entry in _rewardEntries.Values) ReleaseRewardEntry(entry);
        _rewardEntries.Clear();
        _rewardPreview?.Hide();
    }

    /// <summary>
    /// The root is removed from its parent at once so the panel stops holding it before QueueFree
    /// takes effect.
    /// </summary>
    private void ReleaseRewardEntry(RewardPreviewEntry entry)
    {
        entry.Motion.Cancel();
        entry.Card.CardSelected -= HandleRewardSelected;
        entry.Card.Clear();
        if (entry.Root.IsInsideTree()) entry.Root.GetParent().RemoveChild(entry.Root);
        entry.Root.QueueFree();
    }

    /// <summary>
    /// Keeps one reward card per unlocked, unreceived reward: cards for rewards no longer waiting
    /// are released, new ones are added (with their entrance when animated), and the panel shows
    /// only while it holds a card.
    /// </summary>
    private void RefreshRewardPreview(bool animate)
    {
        // With entries {A, B} and rewards {B, C}, A is released, C is added, and B keeps its card
        // and motion state.
        if (!_isReady) return;
        IReadOnlyList<StorySignalDefinition> rewards = _reasoningSession?.UnreceivedReasoningRewards ?? Array.Empty<StorySignalDefinition>();
        HashSet<string> rewardIds = rewards.Select(reward => reward.Id).ToHashSet(StringComparer.Ordinal);
        bool changed = false;
        foreach (string storyId in _rewardEntries.Keys.Where(id => !rewardIds.Contains(id)).ToArray())
        {
            ReleaseRewardEntry(_rewardEntries[storyId]);
            // changed takes Remove's result, which is true for a key just read from the
            // dictionary.
            changed = _rewardEntries.Remove(storyId);
        }
        foreach (StorySignalDefinition reward in rewards.Where(reward => !_rewardEntries.ContainsKey(reward.Id)))
        {
            Control root = RewardCardScene.Instantiate<Control>();
            _rewardPreview.AddChild(root);
            // The scene's root is the card itself or holds it as Card.
            SignalPreviewCardButton card = root as SignalPreviewCardButton ?? root.GetNode<SignalPreviewCardButton>("Card");
            card.Configure(reward, false);
            card.CardSelected += HandleRewardSelected;
            RewardPreviewEntry entry = new(root, card, new ReasonRewardPreviewMotion(root));
            _rewardEntries.Add(reward.Id, entry);
            if (animate) entry.Motion.PlayUnlock();
            changed = true;
        }
        // The panel is shown only while it holds at least one card.
        _rewardPreview.Visible = _rewardEntries.Count > 0;
        // The focus chain is rebuilt only when the set of reward cards changed.
        if (changed) UpdateFocusOrder();
    }

    /// <summary>
    /// Fills the seven slots around _sidebarIndex from the filtered tray.
    /// </summary>
    private void RefreshSidebar()
    {
        var stories = GetFilteredTrayStories();
        RefreshTrayFilters(stories.Count);
        // With an empty tray every card and the focus frame hide and the index returns to 0.
        if (stories.Count == 0)
        {
            foreach (ReasonEvidenceCardButton card in _sidebarCards) card.Visible = false;
            _shuffleFocus.Visible = false;
            _sidebarIndex = 0;
            return;
        }

        _shuffleFocus.Visible = true;
        // Clamps an index left past the end, so index 9 with four stories becomes 3.
        _sidebarIndex = Math.Clamp(_sidebarIndex, 0, stories.Count - 1);
        for (int slotIndex = 0; slotIndex < SidebarSlotCount; slotIndex++)
        {
            // Slot s shows story _sidebarIndex + s - 3. At index 0, slots 0 to 2 hide, slot 3
            // shows story 0, and slots 4 to 6 show stories 1 to 3 when they exist.
            int storyIndex = _sidebarIndex + slotIndex - 3;
            ReasonEvidenceCardButton card = _sidebarCards[slotIndex];
            if (storyIndex < 0 || storyIndex >= stories.Count)
            {
                card.Visible = false;
                continue;
            }

            StorySignalDefinition story = stories[storyIndex];
            SidebarSlot slot = SidebarSlots[slotIndex];
            // Only the centre card is interactive, draggable and shown at full colour; the others
            // are dimmed.
            bool center = slotIndex == SidebarSlotCount / 2;
            card.Configure(
                story.Id,
                story.Code,
                story.Title,
                GetKindLabel(story.Kind),
                slot.FrameAssetKey,
                thumbnail: null,
                HumanColor,
                selected: false,
                interactive: center,
                visualSize: slot.Bounds.Size,
                slot.ContentRotationDegrees,
                contentModulate: center ? Colors.White : new Color(0.58f, 0.68f, 0.7f, 0.64f),
                dragEnabled: center);
            // The card is configured without a thumbnail, and the renderer is asked for one for
            // this story and card.
            _thumbnailRenderer.Request(story, card);
            card.Position = slot.Bounds.Position;
            card.Visible = true;
        }
    }

    /// <summary>
    /// Rebuilds every board card from the session's placements. Without a session the connection
    /// layer is cleared.
    /// </summary>
    private void RefreshBoardCards(bool deferFree = false)
    {
        ClearGraphCards(deferFree);
        if (_reasoningSession is null)
        {
            _connectionLayer.Bind(null, null);
            return;
        }
        Dictionary<string, StorySignalDefinition> storiesById = _reasoningSession.ReceivedStories
            .ToDictionary(story => story.Id, StringComparer.Ordinal);
        Control parent = this.FindRequiredDescendant<Control>("EvidenceCards");
        // Cards are created in category then column order.
        foreach ((string storyId, StoryReasonSlot slot) in _reasoningSession.Placements
            .OrderBy(item => item.Value.Category).ThenBy(item => item.Value.Column))
        {
            // Placements whose story is not among the received stories get no card.
            if (!storiesById.TryGetValue(storyId, out StorySignalDefinition? story)) continue;
            ReasonEvidenceCardButton card = EvidenceCardScene.Instantiate<ReasonEvidenceCardButton>();
            // A story id such as "a.b-c/d" gives the node name Story_a_b_c_d.
            card.Name = "Story_" + SanitizeNodeName(story.Id);
            card.Configure(
                story.Id,
                story.Code,
                story.Title,
                GetKindLabel(story.Kind),
                GetFrameAssetKey(slot.Category),
                thumbnail: null,
                ConnectionSelectionColor,
                story.Id == _connectionStartStoryId,
                interactive: true,
                visualSize: GraphCardSize, contentRotationDegrees: 0,
                contentModulate: Colors.White,
                dragEnabled: true);
            card.Position = ReasonBoardLayout.GetCardPosition(slot);
            parent.AddChild(card);
            _thumbnailRenderer.Request(story, card);
            BindCard(card);
            _graphCards.Add(story.Id, card);
        }
        // Lines are bound after all cards exist so every endpoint can be resolved.
        _connectionLayer.Bind(_reasoningSession.Connections, _graphCards);
    }

    /// <summary>
    /// Motion is cancelled first because it works on the cards about to be removed.
    /// </summary>
    private void ClearGraphCards(bool deferFree = false)
    {
        _connectionMotion?.Cancel();
        foreach (ReasonEvidenceCardButton card in _graphCards.Values)
        {
            UnbindCard(card);
            // Cards leave the tree at once even when freeing is deferred, so new cards added in
            // the same call keep their exact names.
            if (card.IsInsideTree()) card.GetParent().RemoveChild(card);
            if (deferFree) card.QueueFree(); else card.Free();
        }
        _graphCards.Clear();
        _lastFocusedGraphCard = null;
    }


    /// <summary>
    /// Sidebar and board cards share these handlers; each handler tells the two apart by whether
    /// the story is placed.
    /// </summary>
    private void BindCard(ReasonEvidenceCardButton card)
    {
        card.CardSelected += HandleCardSelected;
        card.CardFocused += HandleCardFocused;
        card.StoryPointerPressed += HandleStoryPointerPressed;
    }

    private void UnbindCard(ReasonEvidenceCardButton card)
    {
        card.CardSelected -= HandleCardSelected;
        card.CardFocused -= HandleCardFocused;
        card.StoryPointerPressed -= HandleStoryPointerPressed;
        card.DetailRequested -= HandleDetailRequested;
    }

    /// <summary>
    /// Only the centre sidebar card opens detail, and its story must still be in the filtered tray.
    /// </summary>
    private void HandleDetailRequested(ReasonEvidenceCardButton card)
    {
        if (card != GetSidebarCenterCard()) return;
        StorySignalDefinition? story = GetFilteredTrayStories().FirstOrDefault(story => story.Id == card.EvidenceId);
        if (story is null) return;
        CancelPointerStoryDrag();
        CancelKeyboardPlacement();
        Sfx?.Play(ReceiverSfx.UiClick);
        RequestIntent(MainScreenIntentKind.OpenSignalDetail, story);
    }

    /// <summary>
    /// A click on a placed card takes part in link selection; a tray card starts keyboard placement
    /// at the first free slot.
    /// </summary>
    private void HandleCardSelected(ReasonEvidenceCardButton card)
    {
        Sfx?.Play(ReceiverSfx.UiClick);
        if (_reasoningSession?.Placements.ContainsKey(card.EvidenceId) ?? false)
            SelectPlacedStory(card.EvidenceId);
        else
            BeginKeyboardPlacement(card.EvidenceId);
    }

    /// <summary>
    /// Only board cards count: the viewport scrolls so the focused card is visible and is
    /// remembered for zooming.
    /// </summary>
    private void HandleCardFocused(ReasonEvidenceCardButton card)
    {
        if (_reasoningSession?.Placements.TryGetValue(card.EvidenceId, out StoryReasonSlot slot) != true)
            return;
        _lastFocusedGraphCard = card;
        _graphViewport.EnsureDesignRectVisible(new Rect2(ReasonBoardLayout.GetCardPosition(slot), card.Size));
    }

    /// <summary>
    /// Only records the press; _Input turns it into a drag once the pointer moves far enough.
    /// </summary>
    private void HandleStoryPointerPressed(ReasonEvidenceCardButton card, Vector2 viewportPosition)
    {
        if (IsPointerStoryDragging || !card.CanStartStoryDrag) return;
        _pointerDragCandidate = card;
        _pointerPressViewportPosition = viewportPosition;
    }

    /// <summary>
    /// Returns false if a drag is already running or the card cannot drag. Keyboard placement is
    /// cancelled because both modes move stories.
    /// </summary>
    internal bool StartPointerStoryDrag(ReasonEvidenceCardButton card, Vector2 viewportPosition)
    {
        if (IsPointerStoryDragging || card is null || !card.CanStartStoryDrag
            || _dragPreviewLayer is null)
            return false;
        CancelKeyboardPlacement();
        _pointerDragCandidate = null;
        _pointerDragStoryId = card.EvidenceId;
        _pointerDragPreview = card.CreatePointerDragPreview();
        _dragPreviewLayer.AddChild(_pointerDragPreview);
        _graphViewport.SetStoryDragActive(true);
        Sfx?.Play(ReceiverSfx.ImageDragStart);
        UpdatePointerStoryDrag(viewportPosition);
        return true;
    }

    /// <summary>
    /// Centres the preview on the pointer and passes the board position to the drop surface, or
    /// null when the pointer is off the board.
    /// </summary>
    internal void UpdatePointerStoryDrag(Vector2 viewportPosition)
    {
        if (!IsPointerStoryDragging) return;
        Vector2 layerPosition = ToLocalPosition(_dragPreviewLayer, viewportPosition);
        _pointerDragPreview!.Position = layerPosition - _pointerDragPreview.Size * 0.5f;
        _boardDropSurface.UpdateStoryDragPosition(
            TryResolveBoardPosition(viewportPosition, out Vector2 boardPosition) ? boardPosition : (Vector2?)null);
    }

    /// <summary>
    /// Can be called repeatedly; the validity check covers a preview that has already been freed.
    /// </summary>
    private void CancelPointerStoryDrag()
    {
        _pointerDragCandidate = null;
        _pointerDragStoryId = null;
        if (_pointerDragPreview is not null && GodotObject.IsInstanceValid(_pointerDragPreview))
            _pointerDragPreview.QueueFree();
        _pointerDragPreview = null;
        _graphViewport?.SetStoryDragActive(false);
        _boardDropSurface?.UpdateStoryDragPosition(null);
    }

    /// <summary>
    /// The pointer must be inside the visible viewport rect first, so board areas scrolled out of
    /// view do not count, and then inside the board surface. boardPosition is written even when the
    /// result is false.
    /// </summary>
    private bool TryResolveBoardPosition(Vector2 viewportPosition, out Vector2 boardPosition)
    {
        boardPosition = ToLocalPosition(_boardDropSurface, viewportPosition);
        Rect2 viewport = new(Vector2.Zero, _graphViewport.Size);
        if (!viewport.HasPoint(ToLocalPosition(_graphViewport, viewportPosition))) return false;
        Rect2 board = new(Vector2.Zero, _boardDropSurface.Size);
        return board.HasPoint(boardPosition);
    }

    /// <summary>
    /// The inverse canvas transform maps viewport coordinates into the control's local space,
    /// including zoom and pan.
    /// </summary>
    private static Vector2 ToLocalPosition(Control control, Vector2 viewportPosition)
        => control.GetGlobalTransformWithCanvas().AffineInverse() * viewportPosition;

    /// <summary>
    /// The target starts at the story's current slot when placed, otherwise at the first free slot.
    /// </summary>
    private void BeginKeyboardPlacement(string storyId)
    {
        EnsureConfigured();
        _keyboardMoveStoryId = storyId;
        _connectionStartStoryId = null;
        _keyboardTarget = _reasoningSession!.Placements.TryGetValue(storyId, out StoryReasonSlot storedSlot)
            ? storedSlot : FindFirstAvailableSlot();
        _graphViewport.SetKeyboardTarget(_keyboardTarget);
        RefreshConnectionSelection();
    }

    /// <summary>
    /// Arrows clamp to columns 1 to ColumnsPerCategory and to categories 1 to 4 by enum value, so
    /// Left at column 1 stays at column 1. If Enter fails to save, placement stays active for a
    /// retry.
    /// </summary>
    private bool HandleKeyboardPlacement(Key key)
    {
        if (_keyboardTarget is not { } slot) return false;
        switch (key)
        {
            case Key.Left: slot = slot with { Column = Math.Max(1, slot.Column - 1) }; break;
            case Key.Right: slot = slot with { Column = Math.Min(StoryReasonSlot.ColumnsPerCategory, slot.Column + 1) }; break;
            case Key.Up: slot = slot with { Category = (StoryReasonCategory)Math.Max(1, (int)slot.Category - 1) }; break;
            case Key.Down: slot = slot with { Category = (StoryReasonCategory)Math.Min(4, (int)slot.Category + 1) }; break;
            case Key.Enter or Key.KpEnter:
                if (TryPlaceStoryAt(_keyboardMoveStoryId!, slot)) CancelKeyboardPlacement();
                return true;
            case Key.Escape: CancelKeyboardPlacement(); return true;
            default: return false;
        }
        // After a move the new target is stored and highlighted.
        _keyboardTarget = slot;
        _graphViewport.SetKeyboardTarget(slot);
        return true;
    }

    private void CancelKeyboardPlacement()
    {
        _keyboardMoveStoryId = null;
        _keyboardTarget = null;
        _graphViewport?.SetKeyboardTarget(null);
    }

    /// <summary>
    /// Scans categories in enum order and columns from 1, returning the first slot no placement
    /// uses. When every slot is taken it returns Human column 1.
    /// </summary>
    private StoryReasonSlot FindFirstAvailableSlot()
    {
        foreach (StoryReasonCategory category in Enum.GetValues<StoryReasonCategory>())
            for (int column = 1; column <= StoryReasonSlot.ColumnsPerCategory; column++)
            {
                StoryReasonSlot slot = new(category, column);
                if (!_reasoningSession!.Placements.Values.Contains(slot)) return slot;
            }
        return new StoryReasonSlot(StoryReasonCategory.Human, 1);
    }

    /// <summary>
    /// Clamps the step, so at index 0 a step of -1 stays at 0 but still refreshes and refocuses the
    /// centre card.
    /// </summary>
    internal void ShiftSidebarSelection(int delta)
    {
        if (_reasoningSession is null) return;
        var stories = GetFilteredTrayStories();
        if (stories.Count == 0) return;
        _sidebarIndex = Math.Clamp(_sidebarIndex + delta, 0, stories.Count - 1);
        RecordInteraction("tray_scroll", value: delta);
        RefreshSidebar();
        UpdateFocusOrder();
        GetSidebarCenterCard()?.GrabFocus();
    }

    /// <summary>
    /// At 1000 ms an up step moves, another up at 1100 ms is ignored (100 &lt; 160), a down at 1100
    /// ms moves, and an up at 1170 ms passes. The time is recorded only when the index really
    /// changed, so steps at a list end never start the window.
    /// </summary>
    internal bool TryShiftSidebarFromWheel(int delta, ulong ticksMsec)
    {
        int direction = Math.Sign(delta);
        if (direction == 0) return false;
        if (_lastSidebarWheelTicks is { } lastTicks && direction == _lastSidebarWheelDirection
            && ticksMsec - lastTicks < SidebarWheelThrottleMilliseconds)
            return false;
        int beforeIndex = _sidebarIndex;
        ShiftSidebarSelection(direction);
        if (_sidebarIndex == beforeIndex) return false;
        _lastSidebarWheelTicks = ticksMsec;
        _lastSidebarWheelDirection = direction;
        return true;
    }

    /// <summary>
    /// Null unless all seven sidebar cards exist and the middle one is visible.
    /// </summary>
    private ReasonEvidenceCardButton? GetSidebarCenterCard() =>
        _sidebarCards.Count == SidebarSlotCount && _sidebarCards[SidebarSlotCount / 2].Visible
            ? _sidebarCards[SidebarSlotCount / 2] : null;

    /// <summary>
    /// Highlights only the board card that starts the pending link.
    /// </summary>
    private void RefreshConnectionSelection()
    {
        foreach (ReasonEvidenceCardButton card in _graphCards.Values)
            card.SetSelected(card.EvidenceId == _connectionStartStoryId);
    }

    /// <summary>
    /// Builds one cycle: visible filter buttons, the centre card, board cards by category and
    /// column, auto-fit, reward cards, zoom out, zoom in, then guide controls. The last control's
    /// FocusNext wraps to the first.
    /// </summary>
    private void UpdateFocusOrder()
    {
        var focusables = new List<Control>();
        // A filter button counts as visible when its parent row is visible.
        focusables.AddRange(_filterBindings.Where(binding => ((Control)binding.Button.GetParent()).Visible)
            .Select(binding => binding.Button));
        ReasonEvidenceCardButton? centerCard = GetSidebarCenterCard();
        if (centerCard is not null) focusables.Add(centerCard);
        if (_reasoningSession is not null)
            focusables.AddRange(_graphCards.OrderBy(item => _reasoningSession.Placements[item.Key].Category)
                .ThenBy(item => _reasoningSession.Placements[item.Key].Column)
                .Select(item => item.Value));
        focusables.Add(_autoFitButton);
        focusables.AddRange(_rewardEntries.Values.Select(entry => entry.Card));
        focusables.Add(_zoomOutButton);
        focusables.Add(_zoomInButton);
        if (_tutorial is not null) focusables.AddRange(_tutorial.GetFocusableControls());
        for (int index = 0; index < focusables.Count; index++)
        {
            focusables[index].FocusNext = focusables[index].GetPathTo(focusables[(index + 1) % focusables.Count]);
            focusables[index].FocusPrevious = focusables[index].GetPathTo(focusables[(index - 1 + focusables.Count) % focusables.Count]);
        }
        // The shell attaches its own controls between the end and the start of this chain.
        this.FindRequiredDescendant<ReceiverSurfaceShell>("SurfaceShell")
            .ExtendFocusChain(focusables[^1], focusables[0]);
    }

    private void HandleAutoFit() { _graphViewport.AutoFit(); }

    /// <summary>
    /// After a zoom step the last focused board card is scrolled back into view.
    /// </summary>
    private void HandleZoomOut()
    {
        _graphViewport.ZoomOut();
        EnsureLastFocusedCardVisible();
    }

    private void HandleZoomIn()
    {
        _graphViewport.ZoomIn();
        EnsureLastFocusedCardVisible();
    }

    private void EnsureLastFocusedCardVisible()
    {
        if (_lastFocusedGraphCard is null || _reasoningSession?.Placements.TryGetValue(
            _lastFocusedGraphCard.EvidenceId, out StoryReasonSlot slot) != true)
            return;
        _graphViewport.EnsureDesignRectVisible(
            new Rect2(ReasonBoardLayout.GetCardPosition(slot), _lastFocusedGraphCard.Size));
    }

    /// <summary>
    /// Each zoom button is disabled at its limit.
    /// </summary>
    private void RefreshZoomControls()
    {
        if (_zoomOutButton is not null) _zoomOutButton.Disabled = _graphViewport.ZoomPercent <= ReasonGraphViewport.MinZoomPercent;
        if (_zoomInButton is not null) _zoomInButton.Disabled = _graphViewport.ZoomPercent >= ReasonGraphViewport.MaxZoomPercent;
    }

    private void HandleStoryReceived(StorySignalDefinition story) { RefreshFromStoryState(); }

    /// <summary>
    /// Session events rebuild the screen; the flag keeps this to a single subscription.
    /// </summary>
    private void SubscribeManager()
    {
        if (_managerSubscribed || _reasoningSession is null) return;
        _reasoningSession.StoryReceived += HandleStoryReceived;
        _reasoningSession.PropCardCollected += RefreshFromStoryState;
        _managerSubscribed = true;
    }

    private void UnsubscribeManager()
    {
        if (!_managerSubscribed || _reasoningSession is null) return;
        _reasoningSession.StoryReceived -= HandleStoryReceived;
        _reasoningSession.PropCardCollected -= RefreshFromStoryState;
        _managerSubscribed = false;
    }

    /// <summary>
    /// Keyboard placement ends before the screen asks to return.
    /// </summary>
    private void RequestReturnToMain()
    {
        CancelKeyboardPlacement();
        RequestIntent(MainScreenIntentKind.ReturnToMain);
    }

    /// <summary>
    /// Shows the kind name in upper case, so Image becomes IMAGE.
    /// </summary>
    private static string GetKindLabel(StorySignalKind kind) => kind.ToString().ToUpperInvariant();

    private static Color GetCategoryColor(StoryReasonCategory category) => category switch
    {
        StoryReasonCategory.Human => HumanColor,
        StoryReasonCategory.Technology => TechnologyColor,
        StoryReasonCategory.Resources => ResourcesColor,
        StoryReasonCategory.Nature => NatureColor,
        _ => Colors.White
    };

    /// <summary>
    /// Frame key from the category's integer value, so a category with value 2 gives the d2 frame.
    /// </summary>
    private static string GetFrameAssetKey(StoryReasonCategory category) => $"ui.screen.reason.dimension.d{(int)category}.evidence.frame";

    private static string SanitizeNodeName(string value) => value.Replace(".", "_", StringComparison.Ordinal)
        .Replace("-", "_", StringComparison.Ordinal).Replace("/", "_", StringComparison.Ordinal);

    private void EnsureConfigured()
    {
        if (_reasoningSession is null) throw new InvalidOperationException("ReasonScreen must be configured with IReasoningSession.");
    }

    internal ReasonTutorialStep TutorialStep => _tutorialStep;
    internal bool IsRewardHintVisible => _showRewardHint;

    /// <summary>
    /// Unknown step values fall back to Overview, and both the shown and the saved step are set.
    /// This must follow Configure, which clears the saver.
    /// </summary>
    public void ConfigureTutorial(ReasonTutorialStep step, bool rewardHintSeen, Action<ReasonTutorialStep, bool> save)
    {
        ArgumentNullException.ThrowIfNull(save);
        _saveTutorial = save;
        _tutorialStep = _savedTutorialStep = Enum.IsDefined(step) ? step : ReasonTutorialStep.Overview;
        _rewardHintSeen = rewardHintSeen;
        _tutorialReplay = _showRewardHint = false;
        _pendingTutorialStep = null;
        _tutorial?.Close();
    }

    private void BindTutorial()
    {
        _tutorial = GetNode<ReasonTutorialOverlay>("Tutorial");
        _tutorial.NextRequested += AdvanceTutorial;
        _tutorial.BackRequested += BackTutorial;
        _tutorial.SkipRequested += SkipTutorial;
        _tutorial.HelpRequested += ReplayTutorial;
    }

    private void EnterTutorial()
    {
        _tutorialActive = true;
        RefreshTutorial();
    }

    private void ExitTutorial()
    {
        _tutorialActive = false;
        _tutorial?.Close();
    }

    private void UnbindTutorial()
    {
        _saveTutorial = null;
        if (_tutorial is null) return;
        _tutorial.NextRequested -= AdvanceTutorial;
        _tutorial.BackRequested -= BackTutorial;
        _tutorial.SkipRequested -= SkipTutorial;
        _tutorial.HelpRequested -= ReplayTutorial;
    }

    /// <summary>
    /// A pending retry comes first, then dismissing the reward hint, then progression. Only
    /// Overview and Goal advance by button; Place and Link advance through a real placement and
    /// link.
    /// </summary>
    private void AdvanceTutorial()
    {
        if (_pendingTutorialStep is { } pending)
        {
            if (CommitTutorial(pending, _pendingHintSeen)) RefreshTutorial();
            return;
        }
        if (_showRewardHint)
        {
            if (CommitTutorial(_savedTutorialStep, true)) RefreshTutorial();
            return;
        }
        ReasonTutorialStep next = _tutorialStep switch
        {
            ReasonTutorialStep.Overview => ReasonTutorialStep.Place,
            ReasonTutorialStep.Goal => ReasonTutorialStep.Completed,
            _ => _tutorialStep
        };
        if (next != _tutorialStep && CommitTutorial(next, _rewardHintSeen)) RefreshTutorial();
    }

    /// <summary>
    /// Moves to the previous enum value. It is blocked during a retry, the reward hint and
    /// Overview, and calls PresentTutorial so the hint is not recomputed.
    /// </summary>
    private void BackTutorial()
    {
        if (_pendingTutorialStep is not null || _showRewardHint
            || _tutorialStep == ReasonTutorialStep.Overview) return;
        if (CommitTutorial(_tutorialStep - 1, _rewardHintSeen)) PresentTutorial();
    }

    private void SkipTutorial()
    {
        if (CommitTutorial(ReasonTutorialStep.Skipped, _rewardHintSeen)) RefreshTutorial();
    }

    /// <summary>
    /// Replay restarts at Overview without a save, keeps the guide shown even without a saver, and
    /// suppresses the reward hint.
    /// </summary>
    private void ReplayTutorial()
    {
        if (_pendingTutorialStep is not null) return;
        _tutorialReplay = _tutorialActive = true;
        _showRewardHint = false;
        _tutorialStep = ReasonTutorialStep.Overview;
        PresentTutorial();
    }

    /// <summary>
    /// Saves a guide state. On success the step and hint flag become current; when the save fails
    /// the state waits as pending and the guide offers a retry. Without a saver only the shown step
    /// changes.
    /// </summary>
    private bool CommitTutorial(ReasonTutorialStep step, bool rewardHintSeen)
    {
        if (_saveTutorial is not null)
        {
            try { _saveTutorial(step, rewardHintSeen); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                _pendingTutorialStep = step;
                _pendingHintSeen = rewardHintSeen;
                PresentTutorial();
                return false;
            }
            _savedTutorialStep = step;
            _rewardHintSeen = rewardHintSeen;
        }
        // Without a saver, this is the only change.
        _tutorialStep = step;
        _pendingTutorialStep = null;
        return true;
    }

    /// <summary>
    /// Without a saver the guide is shown only during replay.
    /// </summary>
    private void RefreshTutorial()
    {
        if (!_tutorialActive || _tutorial is null) return;
        if (_saveTutorial is null && !_tutorialReplay)
        {
            _tutorial.Close();
            return;
        }
        if (_pendingTutorialStep is not null)
        {
            PresentTutorial();
            return;
        }
        // The hint shows only outside replay, when it has not been seen, after the guide is
        // completed or skipped, and while rewards wait.
        _showRewardHint = !_tutorialReplay
            && !_rewardHintSeen
            && _tutorialStep is ReasonTutorialStep.Completed or ReasonTutorialStep.Skipped
            && _reasoningSession!.UnreceivedReasoningRewards.Count > 0;
        PresentTutorial();
    }

    /// <summary>
    /// Advances Place to Link only while the guide is shown, no save is pending, and progress is
    /// saved or replayed.
    /// </summary>
    private void TutorialPlacementSaved()
    {
        if (_tutorialActive && _pendingTutorialStep is null && _tutorialStep == ReasonTutorialStep.Place
            && (_saveTutorial is not null || _tutorialReplay)
            && CommitTutorial(ReasonTutorialStep.Link, _rewardHintSeen)) RefreshTutorial();
    }

    /// <summary>
    /// Advances Link to Goal under the same conditions as a placement.
    /// </summary>
    private void TutorialLinkSaved()
    {
        if (_tutorialActive && _pendingTutorialStep is null && _tutorialStep == ReasonTutorialStep.Link
            && (_saveTutorial is not null || _tutorialReplay)
            && CommitTutorial(ReasonTutorialStep.Goal, _rewardHintSeen)) RefreshTutorial();
    }

    /// <summary>
    /// Every branch ends by rebuilding the focus chain, so the overlay's controls join the cycle.
    /// </summary>
    private void PresentTutorial()
    {
        if (!_tutorialActive || _tutorial is null) return;
        if (_pendingTutorialStep is not null)
        {
            _tutorial.Present("GUIDE NOT SAVED", "Your board edits are kept. Retry saving the guide to continue.", "RETRY", true, false, true);
            UpdateFocusOrder();
            return;
        }
        if (_showRewardHint)
        {
            // Highlights the reward panel at its scaled on-screen size.
            _tutorial.Present("NEW SIGNAL UNLOCKED", "Click an UNLOCKED card on the right to receive the signal and open its details.", "GOT IT", true, false, false, new Rect2(_rewardPreview.Position, _rewardPreview.Size * _rewardPreview.Scale));
            UpdateFocusOrder();
            return;
        }
        bool canBack = _tutorialStep != ReasonTutorialStep.Overview;
        switch (_tutorialStep)
        {
            case ReasonTutorialStep.Overview:
                // Replay shows control hints instead of the introduction.
                _tutorial.Present("RECEIVER GUIDE  /  1 OF 4", _tutorialReplay ? "Wheel: browse clues / zoom board. Drag empty board to pan after zooming; AUTO-FIT resets the view. Continue to practice the core actions." : "Gather clues on the left. Arrange them on the board and connect related information to unlock new signals.", "CONTINUE", true, false, true, SidebarInteractionBounds, GraphBounds);
                break;
            case ReasonTutorialStep.Place:
                // The text depends on the board: clues in the tray, cards only on the board, or
                // nothing to place yet.
                bool hasClues = _reasoningSession!.GetUnplacedStories().Count > 0;
                _tutorial.Present("ARRANGE A CLUE  /  2 OF 4", hasClues
                    ? "Drag any clue from the left into an empty board slot. Keyboard: focus a card, press M, use arrows, then Enter."
                    : _reasoningSession.Placements.Count > 0
                        ? "Drag any board card to another slot to practice arranging clues. Keyboard: focus a card, press M, use arrows, then Enter."
                        : "No clues available yet. Receive more signals, then return here to continue the guide.",
                    "PLACE A CARD", false, canBack, true, SidebarInteractionBounds, GraphBounds);
                break;
            case ReasonTutorialStep.Link:
                // Asks for a second card until at least two are placed.
                _tutorial.Present("CONNECT TWO CLUES  /  3 OF 4", _reasoningSession!.Placements.Count < 2
                    ? "Place a second clue in another slot. You choose which clues belong together."
                    : "Click two board cards in turn to connect them. Repeat the same pair to remove the link. Any new link completes this step.", "CONNECT CARDS", false, canBack, true, GraphBounds);
                break;
            case ReasonTutorialStep.Goal:
                _tutorial.Present("FOLLOW THE SIGNAL  /  4 OF 4", "When the clues satisfy a reasoning condition, an UNLOCKED card appears at the lower right. Click it to receive the new signal.", "START REASONING", true, canBack, true, new Rect2(1810, 850, 360, 240));
                break;
            // Completed and Skipped show no guide step.
            default:
                _tutorial.Close();
                break;
        }
        UpdateFocusOrder();
    }

    private sealed record RewardPreviewEntry(Control Root, SignalPreviewCardButton Card, ReasonRewardPreviewMotion Motion);

    /// <summary>
    /// Snapshot used by CaptureViewState and RestoreViewState; Menu defaults to Root.
    /// </summary>
    public sealed record ViewState(
        ReasonTrayFilter Filter,
        ReasonScanFilter ScanFilter,
        int Index,
        string? StoryId,
        ReasonFilterMenu Menu = ReasonFilterMenu.Root);

    /// <summary>
    /// Layout of one sidebar slot: its bounds, frame asset and content rotation.
    /// </summary>
    private sealed record SidebarSlot(Rect2 Bounds, string FrameAssetKey, float ContentRotationDegrees);
}
