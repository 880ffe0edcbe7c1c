using System;
using System.Collections.Generic;
using System.Linq;
using Godot;

namespace MisaDex.Gameplay.Screens.ModelDetail;

/// <summary>
/// The model screen's ring menu (node RingMenu): Liked, Export and Channels buttons, and under
/// Channels the four display channels. Liked toggles its look at once and asks for the favourite;
/// the others are raised as demo actions.
/// </summary>
public partial class ModelRingMenu : Control
{
    private static readonly ModelDisplayChannel[] Channels = Enum.GetValues<ModelDisplayChannel>();
    private Button _liked = null!;
    private Button _export = null!;
    private Button _channels = null!;
    private Control _channelGroup = null!;
    private Button[] _channelButtons = [];
    private bool _active;

    public ModelRingState State { get; private set; }
    public ModelDisplayChannel? SelectedChannel { get; private set; }
    public event Action? StateChanged;
    public event Action<ModelRingAction>? DemoActionRequested;
    public event Action? FavoriteRequested;

    /// <summary>The shown, enabled buttons of the open level, in focus order.</summary>
    public IEnumerable<Control> FocusButtons => State switch
    {
        ModelRingState.Ring => new[] { _liked, _export, _channels }.Where(button => !button.Disabled),
        ModelRingState.Channels => _channelButtons.Where(button => !button.Disabled),
        _ => [],
    };

    public override void _Ready()
    {
        _liked = GetNode<Button>("LikedButton");
        _export = GetNode<Button>("ExportButton");
        _channels = GetNode<Button>("ChannelsButton");
        _channelGroup = GetNode<Control>("Channels");
        _channelButtons = Channels.Select(channel => _channelGroup.GetNode<Button>($"{channel}Button")).ToArray();
        _liked.ToggleMode = true;
        _liked.Pressed += () => FavoriteRequested?.Invoke();
        _export.Pressed += () => DemoActionRequested?.Invoke(ModelRingAction.Export);
        _channels.Pressed += () => { SetState(ModelRingState.Channels); DemoActionRequested?.Invoke(ModelRingAction.Channels); };
        for (var index = 0; index < Channels.Length; index++)
        {
            var channel = Channels[index];
            _channelButtons[index].Pressed += () =>
            {
                SelectedChannel = channel;
                SetState(ModelRingState.Ring);
                DemoActionRequested?.Invoke(Enum.Parse<ModelRingAction>(channel.ToString()));
            };
        }
        Apply();
    }

    public void SetActive(bool active)
    {
        _active = active;
        Apply();
    }

    /// <summary>Opens the ring, or closes it from any level.</summary>
    public void Toggle() => SetState(State == ModelRingState.Closed ? ModelRingState.Ring : ModelRingState.Closed);

    /// <summary>Steps back one level: Channels to Ring, Ring to Closed; false when closed.</summary>
    public bool TryGoBack()
    {
        if (State == ModelRingState.Closed) return false;
        SetState(State == ModelRingState.Channels ? ModelRingState.Ring : ModelRingState.Closed);
        return true;
    }

    public void ApplyFavoriteState(bool isFavorite)
    {
        if (_liked is not null) _liked.ButtonPressed = isFavorite;
    }

    private void SetState(ModelRingState state)
    {
        if (State == state) return;
        State = state;
        Apply();
        StateChanged?.Invoke();
    }

    private void Apply()
    {
        if (_liked is null) return;
        Visible = State != ModelRingState.Closed;
        _channelGroup.Visible = State == ModelRingState.Channels;
        foreach (var button in new[] { _liked, _export, _channels }) button.Disabled = !_active || State != ModelRingState.Ring;
        foreach (var button in _channelButtons) button.Disabled = !_active || State != ModelRingState.Channels;
    }
}
