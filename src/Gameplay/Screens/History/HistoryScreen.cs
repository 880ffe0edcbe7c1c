/*
 * Shows received story signals as three rings of preview cards for the model, image and video
 * kinds, drawn from a fixed pool of eleven card nodes. Configure splits the incoming signals and
 * keeps the text-kind one apart as a first-contact entry; RefreshCards and RefreshRing then place
 * each ring's signals, sorted by Sequence and rotated by a per-ring offset. Record filters and
 * scan subfilters decide which cards are visible, and wheel or ScrollRing calls rotate one ring at
 * a time. ApplyVisualState switches between the Clean and Ring states, swapping the backdrop and
 * rebuilding the focus chain. Nothing is laid out until _Ready has run.
 */
#nullable enable

using System;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.Common.Motion;
using MisaDex.Gameplay.Story;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MisaDex.Gameplay.Screens.History;

/// <summary>
/// Receiver archive. Each ring is a scrolling arc of cards for one signal kind.
/// </summary>
public partial class HistoryScreen : MainScreenBase
{
    /// <summary>
    /// Non-text signals from the last Configure call; ring contents are recomputed from this list
    /// on every refresh.
    /// </summary>
    private readonly List<StorySignalDefinition> _signals = [];
    /// <summary>
    /// Card nodes are reused, never created, so at most MaximumVisibleCards records show at once.
    /// </summary>
    private readonly SignalPreviewCardButton[] _cards = new SignalPreviewCardButton[MaximumVisibleCards];
    /// <summary>
    /// Order matters: entering the Ring state focuses index 0, the image filter button.
    /// </summary>
    private readonly HistoryFilterButton[] _filterButtons = new HistoryFilterButton[3];
    /// <summary>
    /// The button at index i is drawn pressed when (int)SelectedScanFilter equals i, so the order
    /// All, Scene, Prop must match the enum.
    /// </summary>
    private readonly Button[] _scanFilterButtons = new Button[3];
    /// <summary>
    /// Per-ring rotation. ScrollRing keeps it within 0..count-1, and SelectScanFilter resets ring
    /// 0's offset when the subfilter changes.
    /// </summary>
    private readonly int[] _ringOffsets = new int[3];
    /// <summary>
    /// Time.GetTicksMsec value of each ring's last accepted wheel step.
    /// </summary>
    private readonly ulong[] _lastScroll = new ulong[3];
    /// <summary>
    /// Starts at 0, which never equals ±1, so a ring's first wheel step is never throttled.
    /// </summary>
    private readonly int[] _lastDirection = new int[3];
    private readonly HistoryRingMotionController _ringMotion = new();
    /// <summary>
    /// Assigned in _Ready, so it must not be used before the node is ready.
    /// </summary>
    private PanelTransitionMotion _panelMotion = null!;

    public static readonly Vector2 DesignSize = new(2560f, 1440f);
    public static readonly Rect2 ContentBounds = new(new Vector2(260f, 160f), new Vector2(2005f, 1065f));
    public const int MaximumVisibleCards = 11;
    /// <summary>
    /// Example: down steps at 1000 ms and 1100 ms on one ring. The second is dropped because it
    /// repeats the direction and 100 &lt; 160. An up step at 1100 ms would pass.
    /// </summary>
    internal const ulong RingWheelThrottleMilliseconds = 160;
    public const string CleanBackgroundAssetKey = "ui.screen.archive.clean.background";
    public const string RingBackgroundAssetKey = "ui.screen.archive.ring.background";

    private TextureRect _background = null!;
    private Texture2D? _cleanBackground;
    private Texture2D? _ringBackground;
    private Control _ringControls = null!;
    private Control _scanFilters = null!;
    private Label _scanEmptyState = null!;
    private ReceiverSurfaceShell _surfaceShell = null!;
    private Label _recordCount = null!;
    private Button _firstContactButton = null!;
    private StorySignalDefinition? _firstContact;
    private string? _selectedRecordId;
    private bool _isReady;
    private StoryThumbnailRenderer _thumbnailRenderer = null!;

    /// <summary>Card indices that make up each ring.</summary>
    private static readonly int[][] RingSlots =
    [
        new[] { 0, 4, 7, 10 },
        new[] { 1, 3, 6, 9 },
        new[] { 2, 5, 8 }
    ];

    /// <summary>Model / image / video rings.</summary>
    private static readonly StorySignalKind[] RingKinds =
    [
        StorySignalKind.Model, StorySignalKind.Image, StorySignalKind.Video
    ];
    /// <summary>
    /// RefreshCards indexes this by card index, so it needs at least MaximumVisibleCards entries.
    /// </summary>
    private static readonly DemoRecord[] DemoRecords =
    [
        new("demo.h031", "H-031", "ORBITAL SHADOW", SignalPreviewKind.Image),
        new("demo.v024", "V-024", "RELAY DESCENT", SignalPreviewKind.Video),
        new("demo.v041", "V-041", "NORTH PASSAGE", SignalPreviewKind.Video),
        new("demo.h088", "H-088", "PALE HORIZON", SignalPreviewKind.Image),
        new("demo.s019", "S-019", "CAVERN RETURN", SignalPreviewKind.Scan),
        new("demo.h105", "H-105", "SIGNAL BLOOM", SignalPreviewKind.Image),
        new("demo.s014", "S-014", "FOREST VOLUME", SignalPreviewKind.Scan),
        new("demo.v017", "V-017", "STORM FRONT", SignalPreviewKind.Video),
        new("demo.s031", "S-031", "VAULT ECHO", SignalPreviewKind.Scan),
        new("demo.v009", "V-009", "DUST CHANNEL", SignalPreviewKind.Video),
        new("demo.h042", "H-042", "DISTANT ARCHITECTURE", SignalPreviewKind.Image)
    ];

    /// <summary>
    /// When true, cards show DemoRecords and the first-contact button is hidden. Activating a card
    /// does nothing, and selecting the same card twice switches to the Ring state.
    /// </summary>
    [Export] public bool UseDemoPlaceholders { get; set; }

    /// <summary>
    /// Returns a copy, so callers cannot change the live offsets.
    /// </summary>
    public int[] CaptureRingOffsets() => (int[])_ringOffsets.Clone();

    public void RestoreRingOffsets(int[] offsets)
    {
        // Offsets are copied as given, not normalized. RefreshRing's double modulo copes with
        // negative or large values. Before _Ready they are only stored.
        if (offsets.Length != 3) throw new ArgumentException("Three ring offsets are required.");
        Array.Copy(offsets, _ringOffsets, 3);
        if (_isReady) RefreshCards();
    }

    public void ScrollRing(int ring, int direction)
    {
        // Rings outside 0..2 throw. A ring excluded by the current filter, or holding fewer than
        // two signals, is silently not scrolled.
        if (ring is < 0 or > 2) throw new ArgumentOutOfRangeException(nameof(ring));
        if (!IsRingIncluded(ring)) return;
        int count = GetRingSignals(ring).Count();
        if (count <= 1) return;
        // The double modulo keeps the result non-negative. Offset 0, direction -1 and count 4
        // gives (-1 % 4 + 4) % 4 = 3.
        _ringOffsets[ring] = ((_ringOffsets[ring] + direction) % count + count) % count;
        RecordInteraction("history_scroll", RingKinds[ring].ToString(), null, direction);
        RefreshRing(ring);
        UpdateFocusOrder();
        // Runs after RefreshRing has placed the cards, and animates only the cards of this ring
        // that remain visible.
        _ringMotion.Play(this, ring,
            RingSlots[ring].Select(index => _cards[index]).Where(card => card.Visible).ToArray(),
            direction);
    }

    /// <summary>
    /// The mouse wheel over a card turns that card's ring one step (down is forward). A step in
    /// the ring's last direction within RingWheelThrottleMilliseconds of its last step is dropped,
    /// while a reversal passes at once.
    /// </summary>
    public override void _Input(InputEvent @event)
    {
        // Only presses of the two wheel buttons are handled; releases and other buttons pass
        // through.
        if (@event is not InputEventMouseButton { Pressed: true } wheel
            || wheel.ButtonIndex is not (MouseButton.WheelUp or MouseButton.WheelDown)) return;
        // Finds the first ring, in RingSlots order, that has a visible card under the pointer.
        int ring = Array.FindIndex(RingSlots, slots => slots.Any(index =>
            _cards[index] is { Visible: true } card && card.GetGlobalRect().HasPoint(wheel.Position)));
        if (ring < 0) return;
        // The event is consumed before the throttle check, so dropped steps also never reach other
        // controls.
        GetViewport().SetInputAsHandled();
        int direction = wheel.ButtonIndex == MouseButton.WheelDown ? 1 : -1;
        ulong now = Time.GetTicksMsec();
        if (direction == _lastDirection[ring] && now - _lastScroll[ring] < RingWheelThrottleMilliseconds) return;
        _lastScroll[ring] = now;
        _lastDirection[ring] = direction;
        ScrollRing(ring, direction);
    }

    private void RefreshRing(int ring)
    {
        // Stops this ring's running animation first, so it cannot move cards after they get their
        // new positions.
        _ringMotion.Cancel(ring);
        // Sorting by Sequence gives the offset a stable order, whatever order Configure received
        // the signals in.
        var records = GetRingSignals(ring).OrderBy(signal => signal.Sequence).ToArray();
        // A ring with more signals than slots shows only as many as it has slots; the rest come
        // into view by scrolling.
        int shownCount = Math.Min(records.Length, RingSlots[ring].Length);
        for (int displayPosition = 0; displayPosition < RingSlots[ring].Length; displayPosition++)
        {
            var card = _cards[RingSlots[ring][displayPosition]];
            // Slots beyond the number of signals are cleared.
            if (displayPosition >= shownCount) { card.Clear(); continue; }
            // The angle spreads the cards according to shownCount, so fewer cards still fill the
            // arc evenly.
            card.Position = SignalCardRingLayout.Position(
                ring, SignalCardRingLayout.Angle(ring, displayPosition, shownCount));
            // Example: 6 records, offset 4 and display position 3 pick records[(4 + 3) % 6] =
            // records[1].
            var signal = records[((_ringOffsets[ring] + displayPosition) % records.Length
                + records.Length) % records.Length];
            card.Configure(signal, signal.Id == _selectedRecordId);
            // After ScrollRing this visibility stands as set here. After RefreshCards,
            // ApplyFilterVisibility recomputes it.
            card.Visible = MatchesSelectedFilter(card);
            _thumbnailRenderer.Request(signal, card);
        }
    }

    public override MainScreenId ScreenId => MainScreenId.History;

    public int RecordCount => _signals.Count;

    /// <summary>
    /// False before _Ready assigns the button.
    /// </summary>
    internal bool HasFirstContactEntry => _firstContactButton?.Visible ?? false;

    public string? SelectedRecordId => _selectedRecordId;

    public HistoryScreenVisualState VisualState { get; private set; }

    public HistoryRecordFilter SelectedFilter { get; private set; }

    public int VisibleCardCount => _cards.Count(card => card?.Visible ?? false);

    public HistoryScanFilter SelectedScanFilter { get; private set; }

    /// <summary>
    /// A null list or a null element throws. If several text-kind signals arrive, the last one
    /// becomes the first-contact entry.
    /// </summary>
    public void Configure(IReadOnlyList<StorySignalDefinition> receivedSignals)
    {
        ArgumentNullException.ThrowIfNull(receivedSignals);
        _signals.Clear();
        _firstContact = null;
        foreach (var signal in receivedSignals)
        {
            ArgumentNullException.ThrowIfNull(signal);
            if (signal.Kind == StorySignalKind.Text) _firstContact = signal;
            else _signals.Add(signal);
        }

        // Selection and filters reset, but ring offsets are kept. Before _Ready it returns early,
        // and _Ready later applies the Clean state and refreshes.
        _selectedRecordId = null;
        SelectedFilter = HistoryRecordFilter.All;
        SelectedScanFilter = HistoryScanFilter.All;
        if (!_isReady) return;

        // Clears every filter highlight, because SelectedFilter is back to All.
        foreach (var button in _filterButtons) button.SetSelected(false);
        ApplyVisualState(HistoryScreenVisualState.Clean);
        RefreshCards();
    }

    public override void _Ready()
    {
        // Both helpers are added as children so they live in the scene tree with this screen.
        _panelMotion = new PanelTransitionMotion();
        AddChild(_panelMotion);
        _thumbnailRenderer = new StoryThumbnailRenderer();
        AddChild(_thumbnailRenderer);

        _background = this.FindRequiredDescendant<TextureRect>("Background");
        _cleanBackground = LoadBackground(CleanBackgroundAssetKey);
        _ringBackground = LoadBackground(RingBackgroundAssetKey);
        _recordCount = this.FindRequiredDescendant<Label>("RecordCount");
        _firstContactButton = this.FindRequiredDescendant<Button>("FirstContactButton");
        _firstContactButton.Pressed += HandleFirstContact;
        _ringControls = this.FindRequiredDescendant<Control>("RingControls");

        // ScanFilters sits under RingControls, so hiding the ring controls hides it too.
        _scanFilters = _ringControls.GetNode<Control>("ScanFilters");
        _scanEmptyState = GetNode<Label>("ScanEmptyState");
        _scanFilterButtons[0] = _scanFilters.GetNode<Button>("AllButton");
        _scanFilterButtons[1] = _scanFilters.GetNode<Button>("SceneButton");
        _scanFilterButtons[2] = _scanFilters.GetNode<Button>("PropButton");
        _scanFilterButtons[0].Pressed += HandleScanAll;
        _scanFilterButtons[1].Pressed += HandleScanScene;
        _scanFilterButtons[2].Pressed += HandleScanProp;

        _surfaceShell = this.FindRequiredDescendant<ReceiverSurfaceShell>("SurfaceShell");
        _surfaceShell.BackRequested += RequestReturnToMain;

        var cardsContainer = this.FindRequiredDescendant<Control>("Cards");
        // Takes the first MaximumVisibleCards children of Cards as cards. Child index must match
        // the indices used in RingSlots.
        for (int index = 0; index < MaximumVisibleCards; index++)
        {
            var card = cardsContainer.GetChild<SignalPreviewCardButton>(index);
            card.EnsureInitialized();
            _cards[index] = card;
            card.CardSelected += HandleCardSelected;
            card.CardActivated += HandleCardActivated;
        }

        _filterButtons[0] = this.FindRequiredDescendant<HistoryFilterButton>("ImageFilterButton");
        _filterButtons[1] = this.FindRequiredDescendant<HistoryFilterButton>("VideoFilterButton");
        _filterButtons[2] = this.FindRequiredDescendant<HistoryFilterButton>("ScanFilterButton");
        foreach (var button in _filterButtons)
        {
            button.FilterRequested += HandleFilterRequested;
            button.MouseEntered += HandleMotionGroupHoverChanged;
            button.MouseExited += HandleMotionGroupHoverChanged;
        }

        // Set before ApplyVisualState and RefreshCards, because UpdateFocusOrder does nothing
        // while _isReady is false.
        _isReady = true;
        ApplyVisualState(HistoryScreenVisualState.Clean);
        RefreshCards();
    }

    public override void Enter()
    {
        var firstVisibleCard = _cards.FirstOrDefault(card => card?.Visible ?? false);
        // The first-contact entry takes focus ahead of any card.
        if (_firstContactButton.Visible)
        {
            _firstContactButton.GrabFocus();
            return;
        }

        firstVisibleCard?.GrabFocus();
    }

    public override void _UnhandledKeyInput(InputEvent @event)
    {
        // Only fresh Escape presses count; held-key echoes are ignored. In the Ring state Escape
        // returns to Clean, otherwise it leaves the screen.
        if (@event is not InputEventKey { Pressed: true, Echo: false, Keycode: Key.Escape }) return;
        if (VisualState == HistoryScreenVisualState.Ring)
            ApplyVisualState(HistoryScreenVisualState.Clean);
        else RequestReturnToMain();
        GetViewport().SetInputAsHandled();
    }

    public override void _ExitTree()
    {
        // Null checks guard the case where _Ready never finished assigning these nodes.
        _panelMotion?.Cancel();
        _ringMotion.Cancel();
        if (_firstContactButton != null)
            _firstContactButton.Pressed -= HandleFirstContact;
        if (_scanFilterButtons[0] != null) _scanFilterButtons[0].Pressed -= HandleScanAll;
        if (_scanFilterButtons[1] != null) _scanFilterButtons[1].Pressed -= HandleScanScene;
        if (_scanFilterButtons[2] != null) _scanFilterButtons[2].Pressed -= HandleScanProp;
        if (_surfaceShell != null) _surfaceShell.BackRequested -= RequestReturnToMain;
        foreach (var card in _cards)
        {
            if (card == null) continue;
            card.CardSelected -= HandleCardSelected;
            card.CardActivated -= HandleCardActivated;
        }
        foreach (var button in _filterButtons)
        {
            if (button == null) continue;
            button.FilterRequested -= HandleFilterRequested;
            button.MouseEntered -= HandleMotionGroupHoverChanged;
            button.MouseExited -= HandleMotionGroupHoverChanged;
        }
    }

    public override void Exit()
    {
        // Stops animations when leaving the screen. Filters, offsets and selection are kept for
        // the next visit.
        _panelMotion?.Cancel();
        _ringMotion.Cancel();
    }

    private void RefreshCards()
    {
        // The first-contact button shows only in live mode, and only when Configure found a text
        // signal.
        _firstContactButton.Visible = !UseDemoPlaceholders && _firstContact != null;
        if (UseDemoPlaceholders)
        {
            _recordCount.Text = "03 SCROLLING ARCS / 42 SIGNAL RECORDS";
            for (int index = 0; index < _cards.Length; index++)
            {
                // Demo cards are filled in card-index order, ignoring rings and offsets.
                var record = DemoRecords[index];
                _cards[index].ConfigureDemo(
                    record.Id, record.Code, record.Title, record.Kind, record.Id == _selectedRecordId);
            }

            ApplyFilterVisibility();
            return;
        }

        // The count excludes the first-contact signal and is padded to two digits, so 7 shows as
        // "07".
        _recordCount.Text = $"03 SCROLLING ARCS / {_signals.Count:00} SIGNAL RECORDS";
        for (int ring = 0; ring < 3; ring++) RefreshRing(ring);
        ApplyFilterVisibility();
    }

    private void HandleCardSelected(SignalPreviewCardButton selectedCard)
    {
        // Records the signal id, which is null for demo cards.
        RecordInteraction("history_select", null, selectedCard.Signal?.Id, null);
        // Compared before overwriting, so a second click on the same card is detected.
        bool selectedAgain = selectedCard.RecordId == _selectedRecordId;
        _selectedRecordId = selectedCard.RecordId;
        foreach (var card in _cards) card.SetSelected(card.RecordId == _selectedRecordId);

        // In live mode selection only changes highlights. In demo mode a repeated selection opens
        // the Ring state and a new one returns to Clean.
        if (!UseDemoPlaceholders) return;
        ApplyVisualState(selectedAgain
            ? HistoryScreenVisualState.Ring
            : HistoryScreenVisualState.Clean);
    }

    private void HandleFilterRequested(HistoryRecordFilter filter)
    {
        // Pressing the active filter again returns to All. The scan subfilter always resets.
        SelectedFilter = SelectedFilter == filter ? HistoryRecordFilter.All : filter;
        SelectedScanFilter = HistoryScanFilter.All;
        RecordInteraction("history_filter", SelectedFilter.ToString(), null, null);
        foreach (var button in _filterButtons) button.SetSelected(button.Filter == SelectedFilter);
        // All rings' animations stop, because every ring is re-laid out.
        _ringMotion.Cancel();
        RefreshCards();
    }

    private void HandleScanAll() => SelectScanFilter(HistoryScanFilter.All);

    private void HandleScanScene() => SelectScanFilter(HistoryScanFilter.Scene);

    private void HandleScanProp() => SelectScanFilter(HistoryScanFilter.Prop);

    private void SelectScanFilter(HistoryScanFilter filter)
    {
        // Ignored unless the Scan filter is active in the Ring state, the only time these controls
        // are shown.
        if (SelectedFilter != HistoryRecordFilter.Scan
            || VisualState != HistoryScreenVisualState.Ring)
            return;
        RecordInteraction("history_scan_filter", filter.ToString(), null, null);

        // A real change resets ring 0's offset and wheel direction and clears the selection.
        // Re-pressing the same button still refreshes.
        if (SelectedScanFilter != filter)
        {
            SelectedScanFilter = filter;
            _ringOffsets[0] = 0;
            _lastDirection[0] = 0;
            _selectedRecordId = null;
        }

        _ringMotion.Cancel();
        RefreshCards();
    }

    /// <summary>
    /// Ring 0 (Model) is further narrowed by scan category, but only while the Scan filter is
    /// active.
    /// </summary>
    private IEnumerable<StorySignalDefinition> GetRingSignals(int ring)
        => _signals.Where(signal => signal.Kind == RingKinds[ring]
            && (ring != 0 || SelectedFilter != HistoryRecordFilter.Scan
                || MatchesScanCategory(signal.IsPropCard)));

    /// <summary>
    /// Any value other than Scene or Prop keeps every signal.
    /// </summary>
    private bool MatchesScanCategory(bool isProp) => SelectedScanFilter switch
    {
        HistoryScanFilter.Scene => !isProp,
        HistoryScanFilter.Prop => isProp,
        _ => true
    };

    private void UpdateScanFilterControls()
    {
        _scanFilters.Visible = SelectedFilter == HistoryRecordFilter.Scan
            && VisualState == HistoryScreenVisualState.Ring;
        for (int index = 0; index < _scanFilterButtons.Length; index++)
        {
            // SetPressedNoSignal updates the look without firing Pressed, so the scan handlers are
            // not re-entered.
            _scanFilterButtons[index].SetPressedNoSignal((int)SelectedScanFilter == index);
            _scanFilterButtons[index].QueueRedraw();
        }

        // Shown only under the Scan filter when no card is visible. The text follows the current
        // subfilter.
        _scanEmptyState.Visible = SelectedFilter == HistoryRecordFilter.Scan && VisibleCardCount == 0;
        _scanEmptyState.Text = SelectedScanFilter switch
        {
            HistoryScanFilter.Scene => "NO SCENES RECEIVED",
            HistoryScanFilter.Prop => "NO PROPS COLLECTED",
            _ => "NO SCANS RECEIVED"
        };
    }

    private void HandleCardActivated(SignalPreviewCardButton card)
    {
        // Demo cards, and cards without a signal, open nothing.
        if (!UseDemoPlaceholders && card.Signal != null)
            RequestIntent(MainScreenIntentKind.OpenSignalDetail, card.Signal);
    }

    private void HandleFirstContact()
    {
        // Guards against a press arriving after Configure cleared the entry or while demo mode is
        // on.
        if (_firstContact == null || UseDemoPlaceholders) return;
        RecordInteraction("history_select", null, _firstContact.Id, null);
        RequestIntent(MainScreenIntentKind.OpenSignalDetail, _firstContact);
    }

    private void ApplyFilterVisibility()
    {
        // A card with a blank RecordId is always hidden. Under All, every card with a record
        // shows; otherwise its preview kind must match the filter.
        foreach (var card in _cards)
        {
            if (card != null)
                card.Visible = !string.IsNullOrWhiteSpace(card.RecordId)
                    && (SelectedFilter == HistoryRecordFilter.All || MatchesSelectedFilter(card));
        }

        UpdateScanFilterControls();
        UpdateFocusOrder();
    }

    /// <summary>
    /// The Scan filter keeps only the Model ring, so scrolling other rings is ignored.
    /// </summary>
    private bool IsRingIncluded(int ring) => SelectedFilter switch
    {
        HistoryRecordFilter.Scan => RingKinds[ring] == StorySignalKind.Model,
        HistoryRecordFilter.Image => RingKinds[ring] == StorySignalKind.Image,
        HistoryRecordFilter.Video => RingKinds[ring] == StorySignalKind.Video,
        _ => true
    };

    private bool MatchesSelectedFilter(SignalPreviewCardButton card)
    {
        // A card without a PreviewKind never matches a filter.
        if (card.PreviewKind is not { } previewKind) return false;
        // Under Scan, a card with no signal counts as non-prop, so it survives the Scene subfilter
        // but not the Prop one.
        return MatchesFilter(SelectedFilter, previewKind)
            && (SelectedFilter != HistoryRecordFilter.Scan
                || MatchesScanCategory(card.Signal?.IsPropCard ?? false));
    }

    internal static bool MatchesFilter(
        HistoryRecordFilter filter, SignalPreviewKind previewKind) => filter switch
    {
        HistoryRecordFilter.Image => previewKind == SignalPreviewKind.Image,
        HistoryRecordFilter.Video => previewKind == SignalPreviewKind.Video,
        HistoryRecordFilter.Scan => previewKind is SignalPreviewKind.Scan
            or SignalPreviewKind.Model,
        _ => true
    };

    private void HandleMotionGroupHoverChanged()
    {
        // While any filter button is hovered, the others hide their focus look, so only the
        // hovered one appears active.
        bool anyHovered = false;
        foreach (var button in _filterButtons) anyHovered |= button.IsHovered();
        foreach (var button in _filterButtons)
            button.SetFocusVisualSuppressed(anyHovered && !button.IsHovered());
    }

    private void ApplyVisualState(HistoryScreenVisualState state)
    {
        // The interaction is recorded only on a real change, but the visuals are reapplied either
        // way.
        if (VisualState != state)
            RecordInteraction("menu_state", state.ToString(), null, null);

        var texture = state == HistoryScreenVisualState.Ring
            ? _ringBackground : _cleanBackground;
        // If the texture failed to load, the previous backdrop stays. The background is hidden
        // only when no texture was ever set.
        if (texture != null)
        {
            _background.Texture = texture;
            _background.Visible = true;
        }
        else if (_background.Texture == null)
        {
            _background.Visible = false;
        }

        VisualState = state;
        // The ring frame on cards follows the same flag as the ring controls.
        bool ringVisible = state == HistoryScreenVisualState.Ring;
        _ringControls.Visible = ringVisible;
        UpdateScanFilterControls();
        _panelMotion.TransitionTo((int)state, _background, _filterButtons, ringVisible);
        foreach (var card in _cards) card?.UseRingFrame(ringVisible);
        UpdateFocusOrder();

        // Ring focuses the first filter button. Clean focuses the selected visible card, else the
        // first visible card, else the shell's RingButton.
        if (ringVisible) _filterButtons[0].GrabFocus();
        else
        {
            var focusCard = _cards.FirstOrDefault(card =>
                card?.Visible == true && card.RecordId == _selectedRecordId)
                ?? _cards.FirstOrDefault(card => card?.Visible ?? false);
            focusCard?.GrabFocus();
            if (VisibleCardCount == 0) _surfaceShell.GetNode<Button>("RingButton").GrabFocus();
        }
    }

    public override bool SupportsRingMenu => true;

    /// <summary>
    /// Each call flips between the Clean and Ring states.
    /// </summary>
    public override void ToggleRingMenu() => ApplyVisualState(VisualState == HistoryScreenVisualState.Ring
        ? HistoryScreenVisualState.Clean
        : HistoryScreenVisualState.Ring);

    /// <summary>
    /// Builds a cyclic focus chain: the first-contact button, then in Ring state the filter and
    /// visible scan buttons, then the visible cards.
    /// </summary>
    private void UpdateFocusOrder()
    {
        if (!_isReady) return;
        var focusOrder = new List<Control>();
        if (_firstContactButton.Visible) focusOrder.Add(_firstContactButton);
        if (VisualState == HistoryScreenVisualState.Ring)
        {
            focusOrder.AddRange(_filterButtons);
            if (_scanFilters.Visible) focusOrder.AddRange(_scanFilterButtons);
        }

        focusOrder.AddRange(_cards.Where(card => card.Visible));
        for (int index = 0; index < focusOrder.Count; index++)
        {
            var current = focusOrder[index];
            var next = focusOrder[(index + 1) % focusOrder.Count];
            // Wraps both ends of the chain. With 3 entries, index 0's previous is index 2.
            var previous = focusOrder[(index - 1 + focusOrder.Count) % focusOrder.Count];
            current.FocusNext = current.GetPathTo(next);
            current.FocusPrevious = current.GetPathTo(previous);
        }

        var backButton = _surfaceShell.GetNode<Button>("BackButton");
        if (focusOrder.Count > 0)
        {
            // Replaces the last entry's wrap with the shell's BackButton. The shell then links
            // BackButton onward to the first entry.
            focusOrder[^1].FocusNext = focusOrder[^1].GetPathTo(backButton);
            backButton.FocusPrevious = backButton.GetPathTo(focusOrder[^1]);
            _surfaceShell.ExtendFocusChain(backButton, focusOrder[0]);
        }
        else _surfaceShell.ExtendFocusChain(backButton, backButton);
    }

    /// <summary>Loads a screen backdrop through the shared asset registry.</summary>
    private Texture2D? LoadBackground(string assetKey)
    {
        // Failures are logged and yield null. ApplyVisualState then keeps the previous backdrop or
        // hides it.
        try { return AssetRegistry.Instance.Load<Texture2D>(assetKey); }
        catch (Exception exception)
        {
            GD.PushError($"Unable to load {assetKey}: {exception.Message}");
            return null;
        }
    }

    private void RequestReturnToMain()
        => RequestIntent(MainScreenIntentKind.ReturnToMain);

    private sealed record DemoRecord(
        string Id, string Code, string Title, SignalPreviewKind Kind);
}
