/*
 * Shows the favorite story signals as eleven preview cards split across three scrolling rings, one
 * ring per signal kind, with a fixed demo set that can stand in for real data. Configure supplies
 * the signals and RestoreViewState supplies a saved per-ring position and selection. Both redraw
 * only once _Ready has bound the card nodes, and _Ready redraws once itself. Each ring keeps an
 * offset into its kind-filtered signals; ScrollRing rotates it, driven by throttled mouse wheel
 * input, and RefreshRing maps it onto the ring's card slots. Card selection sets the shared
 * selected id, which survives redraws and picks the focused card on Enter, while activation, Back
 * and Escape leave the screen through RequestIntent.
 */
using System;
using System.Linq;
using MisaDex.AssetSystem.Runtime;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Story;
using Godot;

namespace MisaDex.Gameplay.Screens.Likes
{
    [ScriptPath("res://gameplay/screens/likes/LikesScreen.cs")]
    public partial class LikesScreen : MainScreenBase
    {
        public const string BackgroundAssetKey = "ui.screen.favorites.background";
        private readonly List<StorySignalDefinition> _signals = new();
        /// <summary>
        /// Slot array filled by _Ready from the Cards container's children in order; entries stay
        /// null until then, and the capture and visible-count helpers tolerate that through
        /// null-conditional access.
        /// </summary>
        private readonly SignalPreviewCardButton[] _cards = new SignalPreviewCardButton[MaximumVisibleCards];
        private ReceiverSurfaceShell _surfaceShell = default!;
        private Label _recordCount = default!;
        private Label _emptyState = default!;

        [Export]
        public bool UseDemoPlaceholders { get; set; }
        /// <summary>
        /// Record id of the highlighted card; it persists across redraws and scrolling, and
        /// Configure resets it to null.
        /// </summary>
        private string? _selectedRecordId;
        private bool _isReady;
        private bool _active;
        /// <summary>
        /// Per-ring index into GetRingSignals(ring) of the signal shown in that ring's first slot.
        /// </summary>
        private readonly int[] _ringOffsets = new int[3];
        private StoryThumbnailRenderer _thumbnailRenderer = default!;
        /// <summary>
        /// FirstStoryIds and Offsets are indexed by ring, so RestoreViewState needs at least three
        /// entries in each.
        /// </summary>
        public sealed record ViewState(string?[] FirstStoryIds, int[] Offsets, string? SelectedId);
        /// <summary>
        /// Records, per ring, the id of the signal in the ring's first slot, which is the signal at
        /// that ring's offset; a null card or a card without a signal yields null.
        /// </summary>
        public ViewState CaptureViewState() => new(Enumerable.Range(0, 3).Select(ring => _cards[RingSlots[ring][0]]?.Signal?.Id).ToArray(), (int[])_ringOffsets.Clone(), _selectedRecordId);
        public void RestoreViewState(ViewState state)
        {
            ArgumentNullException.ThrowIfNull(state);
            // Matching by id recovers the position even if the favorites changed: if the saved
            // first id now sits at index 2 the offset becomes 2; if it is gone, a saved offset of
            // 7 on a ring of 5 clamps to 4, and an empty ring gets 0.
            for (var ring = 0; ring < 3; ring++)
            {
                var signals = GetRingSignals(ring);
                var match = Array.FindIndex(signals, signal => signal.Id == state.FirstStoryIds[ring]);
                _ringOffsets[ring] = match >= 0 ? match : Math.Clamp(state.Offsets[ring], 0, Math.Max(0, signals.Length - 1));
            }
            // A selection no longer among the signals is dropped rather than kept.
            _selectedRecordId = _signals.Any(signal => signal.Id == state.SelectedId) ? state.SelectedId : null;
            // Before _Ready the cards are not bound; _Ready then redraws with the restored state.
            if (_isReady) RefreshCards();
        }
        /// <summary>
        /// Time of the last accepted wheel step per ring, from Time.GetTicksMsec.
        /// </summary>
        private readonly ulong[] _lastScroll = new ulong[3];
        /// <summary>
        /// Direction of that step per ring; it is 0 until the first step, so the first step always
        /// passes.
        /// </summary>
        private readonly int[] _lastDirection = new int[3];
        public static readonly Vector2 DesignSize = new(2560, 1440);
        public static readonly Rect2 ContentBounds = new(260, 160, 2005, 1065);
        public const int MaximumVisibleCards = 11;
        internal const ulong RingWheelThrottleMilliseconds = 160;

        private sealed record DemoRecord(string Id, string Code, string Title, SignalPreviewKind Kind);

        private static readonly DemoRecord[] DemoRecords = new DemoRecord[]
        {
            new("demo.like.h031", "H-031", "ORBITAL SHADOW", SignalPreviewKind.Image),
            new("demo.like.v024", "V-024", "RELAY DESCENT", SignalPreviewKind.Video),
            new("demo.like.v041", "V-041", "NORTH PASSAGE", SignalPreviewKind.Video),
            new("demo.like.h088", "H-088", "PALE HORIZON", SignalPreviewKind.Image),
            new("demo.like.s019", "S-019", "CAVERN RETURN", SignalPreviewKind.Scan),
            new("demo.like.h105", "H-105", "SIGNAL BLOOM", SignalPreviewKind.Image),
            new("demo.like.s014", "S-014", "FOREST VOLUME", SignalPreviewKind.Scan),
            new("demo.like.v017", "V-017", "STORM FRONT", SignalPreviewKind.Video),
            new("demo.like.s031", "S-031", "VAULT ECHO", SignalPreviewKind.Scan),
            new("demo.like.v009", "V-009", "DUST CHANNEL", SignalPreviewKind.Video),
            new("demo.like.h042", "H-042", "DISTANT ARCHITECTURE", SignalPreviewKind.Image)
        };
        /// <summary>
        /// Card slot indices per ring, interleaved across the eleven cards; the slot counts 4, 4
        /// and 3 sum to MaximumVisibleCards.
        /// </summary>
        private static readonly int[][] RingSlots = { new[] { 0, 4, 7, 10 }, new[] { 1, 3, 6, 9 }, new[] { 2, 5, 8 } };
        /// <summary>
        /// Parallel to RingSlots: ring 0 holds Model signals, ring 1 Image signals, ring 2 Video
        /// signals.
        /// </summary>
        private static readonly StorySignalKind[] RingKinds = { StorySignalKind.Model, StorySignalKind.Image, StorySignalKind.Video };
        public override MainScreenId ScreenId => MainScreenId.Likes;
        public int RecordCount => _signals.Count;
        public string? SelectedRecordId => _selectedRecordId;
        public int VisibleCardCount => _cards.Count(card => card?.Visible == true);

        public void Configure(IReadOnlyList<StorySignalDefinition> favoriteSignals)
        {
            ArgumentNullException.ThrowIfNull(favoriteSignals);
            // The list is copied element by element, and a null element throws; offsets and
            // selection are reset because they referred to the old list.
            _signals.Clear();
            foreach (var signal in favoriteSignals)
            {
                ArgumentNullException.ThrowIfNull(signal);
                _signals.Add(signal);
            }
            _selectedRecordId = null;
            Array.Clear(_ringOffsets);
            // Before _Ready there are no cards to draw; _Ready calls RefreshCards itself.
            if (_isReady)
            {
                RefreshCards();
            }
        }

        public override void _Ready()
        {
            // Created before any redraw because RefreshRing requests a thumbnail for each card it
            // configures.
            _thumbnailRenderer = new StoryThumbnailRenderer();
            AddChild(_thumbnailRenderer);
            LoadBackground();
            _recordCount = this.FindRequiredDescendant<Label>("RecordCount");
            _emptyState = this.FindRequiredDescendant<Label>("EmptyState");
            _surfaceShell = this.FindRequiredDescendant<ReceiverSurfaceShell>("SurfaceShell");
            _surfaceShell.BackRequested += RequestReturnToMain;
            var cardsContainer = this.FindRequiredDescendant<Control>("Cards");
            // The first MaximumVisibleCards children of Cards become the slots in child order, so
            // that order defines the indices RingSlots refers to.
            for (var index = 0; index < MaximumVisibleCards; index++)
            {
                var card = cardsContainer.GetChild<SignalPreviewCardButton>(index);
                card.EnsureInitialized();
                card.CardSelected += HandleCardSelected;
                card.CardActivated += HandleCardActivated;
                _cards[index] = card;
            }
            // Set before the first RefreshCards so that later Configure and RestoreViewState calls
            // redraw directly.
            _isReady = true;
            RefreshCards();
        }
        public override void Enter()
        {
            _active = true;
            // Preserve the receiver's visible row and highlighted record when returning from detail.
            var focusedCard = _cards.FirstOrDefault(card => card?.Visible == true && card.RecordId == _selectedRecordId) ?? _cards.FirstOrDefault(card => card?.Visible == true);
            if (focusedCard is not null)
            {
                focusedCard.GrabFocus();
            }
            else
            {
                // With no visible card, focus falls to the shell's back button.
                _surfaceShell.GetNode<Button>("BackButton").GrabFocus();
            }
        }
        public override void Exit() => _active = false;

        public override void _UnhandledKeyInput(InputEvent @event)
        {
            // Echo is ignored so holding Escape requests the return only once, and only while the
            // screen is active. The event is then marked handled so no other node receives it.
            if (_active && @event is InputEventKey { Pressed: true, Echo: false } key && key.Keycode == Key.Escape)
            {
                RequestReturnToMain();
                GetViewport().SetInputAsHandled();
            }
        }

        public override void _ExitTree()
        {
            // The handlers removed here are the ones added in _Ready; the null checks cover a tree
            // exit before _Ready bound the nodes.
            _active = false;
            if (_surfaceShell is not null)
            {
                _surfaceShell.BackRequested -= RequestReturnToMain;
            }
            foreach (var card in _cards)
            {
                if (card is not null)
                {
                    card.CardSelected -= HandleCardSelected;
                    card.CardActivated -= HandleCardActivated;
                }
            }
        }

        private void RefreshCards()
        {
            if (UseDemoPlaceholders)
            {
                // Placeholder records are intentionally non-interactive and never write persistent story state.
                _recordCount.Text = "03 SCROLLING ARCS / 11 SAVED SIGNALS";
                _emptyState.Visible = false;
                // Demo mode fills every slot directly from DemoRecords in slot order, bypassing
                // rings, offsets and kind filtering.
                for (var index = 0; index < _cards.Length; index++)
                {
                    var demoRecord = DemoRecords[index];
                    _cards[index].ConfigureDemo(demoRecord.Id, demoRecord.Code, demoRecord.Title, demoRecord.Kind, demoRecord.Id == _selectedRecordId);
                }
            }
            else
            {
                // The count covers every favorite, including any whose kind matches no ring,
                // zero-padded to two digits, so 5 signals read "05 SAVED SIGNALS".
                _recordCount.Text = $"03 SCROLLING ARCS / {_signals.Count:00} SAVED SIGNALS";
                _emptyState.Visible = _signals.Count == 0;
                for (var ring = 0; ring < 3; ring++) RefreshRing(ring);
            }
            // Focus links are rebuilt after every redraw because the set of visible cards may
            // change.
            UpdateFocusOrder();
        }

        public void ScrollRing(int ring, int direction)
        {
            if (ring < 0 || ring >= RingSlots.Length) throw new ArgumentOutOfRangeException(nameof(ring));
            var count = GetRingSignals(ring).Length;
            // A ring of zero or one signal has nothing to rotate, so no interaction is recorded
            // and nothing redraws.
            if (count <= 1) return;
            // Only the sign of direction is used, so each call moves at most one step; adding
            // count before the second modulo keeps the result non-negative, as with offset 0,
            // direction -1 and count 4: ((0 - 1) % 4 + 4) % 4 = 3.
            _ringOffsets[ring] = ((_ringOffsets[ring] + Math.Sign(direction)) % count + count) % count;
            RecordInteraction("likes_scroll", null, ring.ToString(), Math.Sign(direction));
            // Only this ring is redrawn; the other rings keep their cards.
            RefreshRing(ring);
            UpdateFocusOrder();
        }
        /// <summary>
        /// The mouse wheel over a card of the active screen turns that card's ring one step (down
        /// is forward). A step in the ring's last direction within RingWheelThrottleMilliseconds of
        /// its last step is dropped, while a reversal passes at once.
        /// </summary>
        public override void _Input(InputEvent @event)
        {
            if (!_active || @event is not InputEventMouseButton { Pressed: true } wheel
                || wheel.ButtonIndex is not (MouseButton.WheelUp or MouseButton.WheelDown)) return;
            // The ring is found by testing the pointer against the global rect of each visible
            // card; a wheel event outside every card is left for other nodes.
            var ring = Array.FindIndex(RingSlots, slots => slots.Any(index =>
                _cards[index] is { Visible: true } card && card.GetGlobalRect().HasPoint(wheel.Position)));
            if (ring < 0) return;
            // The event is consumed before the throttle check, so dropped steps still reach no
            // other node.
            GetViewport().SetInputAsHandled();
            var direction = wheel.ButtonIndex == MouseButton.WheelDown ? 1 : -1;
            var now = Time.GetTicksMsec();
            // Example with WheelDown at 1000 ms: another WheelDown at 1100 ms is dropped (100 <
            // 160), and one at 1170 ms passes, because _lastScroll moves only on accepted steps; a
            // WheelUp at 1100 ms would pass at once.
            if (direction == _lastDirection[ring] && now - _lastScroll[ring] < RingWheelThrottleMilliseconds) return;
            _lastScroll[ring] = now;
            _lastDirection[ring] = direction;
            ScrollRing(ring, direction);
        }
        private void RefreshRing(int ring)
        {
            var signals = GetRingSignals(ring);
            // A ring shows at most as many signals as it has slots, and spare slots are cleared;
            // an empty ring clears all of them, which also keeps the modulo below from dividing by
            // zero.
            var visibleCount = Math.Min(signals.Length, RingSlots[ring].Length);
            for (var index = 0; index < RingSlots[ring].Length; index++)
            {
                var card = _cards[RingSlots[ring][index]];
                if (index >= visibleCount) { card.Clear(); continue; }
                // The angle depends on visibleCount, so the layout is computed for the number of
                // cards actually shown.
                card.Position = SignalCardRingLayout.Position(ring, SignalCardRingLayout.Angle(ring, index, visibleCount));
                // Cards show consecutive signals starting at the offset and wrapping: 6 signals,
                // offset 4 and four slots give signals 4, 5, 0 and 1.
                var signal = signals[(_ringOffsets[ring] + index) % signals.Length];
                card.Configure(signal, signal.Id == _selectedRecordId);
                _thumbnailRenderer.Request(signal, card);
            }
        }

        /// <summary>
        /// Keeps the favorites' order and builds a new array on every call.
        /// </summary>
        private StorySignalDefinition[] GetRingSignals(int ring) => _signals.Where(signal => signal.Kind == RingKinds[ring]).ToArray();

        private void HandleCardSelected(SignalPreviewCardButton selectedCard)
        {
            _selectedRecordId = selectedCard.RecordId;
            // Every card, across all rings, has its highlight set from the one shared id.
            foreach (var card in _cards)
            {
                card.SetSelected(card.RecordId == _selectedRecordId);
            }
        }

        private void HandleCardActivated(SignalPreviewCardButton card)
        {
            // If this inactive tree had an action in flight, Godot can dispatch its Pressed callbacks from the
            // same input frame that Enter hides the screen. Only the active main-screen tree may emit intent.
            if (!_active || UseDemoPlaceholders || card.Signal is null)
            {
                return;
            }
            // Selecting first stores the id, so Enter focuses this card again when the screen is
            // shown next.
            HandleCardSelected(card);
            RequestIntent(MainScreenIntentKind.OpenSignalDetail, card.Signal);
        }

        private void UpdateFocusOrder()
        {
            // Visible cards are linked in a cycle in slot index order, not ring order.
            var visibleCards = _cards.Where(card => card.Visible).ToArray();
            for (var index = 0; index < visibleCards.Length; index++)
            {
                var card = visibleCards[index];
                card.FocusNext = card.GetPathTo(visibleCards[(index + 1) % visibleCards.Length]);
                card.FocusPrevious = card.GetPathTo(visibleCards[(index - 1 + visibleCards.Length) % visibleCards.Length]);
            }
            var backButton = _surfaceShell.GetNode<Button>("BackButton");
            if (visibleCards.Length > 0)
            {
                // The last visible card then leads to the back button instead of wrapping, and the
                // back button leads back to it.
                visibleCards[^1].FocusNext = visibleCards[^1].GetPathTo(backButton);
                backButton.FocusPrevious = backButton.GetPathTo(visibleCards[^1]);
                _surfaceShell.ExtendFocusChain(backButton, visibleCards[0]);
            }
            else
            {
                // With no visible card, the back button is passed as both ends of the chain.
                _surfaceShell.ExtendFocusChain(backButton, backButton);
            }
        }

        private void LoadBackground()
        {
            var background = this.FindRequiredDescendant<TextureRect>("Background");
            // Missing decorative artwork must not block the screen; the background is hidden instead.
            try { background.Texture = AssetRegistry.Instance.Load<Texture2D>(BackgroundAssetKey); }
            catch (Exception exception) { background.Visible = false; GD.PushError($"Unable to load {BackgroundAssetKey}: {exception.Message}"); }
        }

        private void RequestReturnToMain()
        {
            // Both the shell's Back request and the Escape key route here.
            RequestIntent(MainScreenIntentKind.ReturnToMain);
        }
    }
}
