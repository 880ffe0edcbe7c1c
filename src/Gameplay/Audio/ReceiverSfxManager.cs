using System;
using System.Collections.Generic;
using MisaDex.AssetSystem.Runtime;
using Godot;

namespace MisaDex.Gameplay.Audio;

/// <summary>
/// Plays the receiver's sound cues (node ReceiverSfx of the main scene). Each cue has its own player,
/// so different cues overlap and a repeated cue restarts. A cue whose audio is not available is
/// skipped with a warning and tried again next time.
/// </summary>
public partial class ReceiverSfxManager : Node, IReceiverSfx
{
    internal static readonly IReadOnlyDictionary<ReceiverSfx, string> CueAssetKeys = new Dictionary<ReceiverSfx, string>
    {
        [ReceiverSfx.UiClick] = "audio.receiver.sfx.ui_click",
        [ReceiverSfx.MessageNotification] = "audio.receiver.sfx.message_notification",
        [ReceiverSfx.PaperAcquire] = "audio.receiver.sfx.paper_acquire",
        [ReceiverSfx.ImageDragStart] = "audio.receiver.sfx.image_drag_start",
    };

    private readonly Dictionary<ReceiverSfx, AudioStreamPlayer> _players = [];

    public void Play(ReceiverSfx cue)
    {
        if (!_players.TryGetValue(cue, out var player))
        {
            AudioStream stream;
            try
            {
                stream = AssetRegistry.Instance.Load<AudioStream>(CueAssetKeys[cue]);
            }
            catch (Exception exception)
            {
                GD.PushWarning($"Sound cue {cue} unavailable: {exception.Message}");
                return;
            }
            player = new AudioStreamPlayer { Name = cue + "Player", Stream = stream };
            AddChild(player);
            _players.Add(cue, player);
        }
        player.Play();
    }
}
