/*
 * Plays looping background music through one child audio player, cycling through six
 * registry-loaded tracks. _Ready must run first: it creates the player, checks and loads every
 * track, and selects the current one. Toggle starts or stops playback, and SelectNextTrack
 * advances, resuming only when enabled.
 */
using System;
using Godot;
using MisaDex.AssetSystem.Runtime;

namespace MisaDex.Gameplay.Receiver;

public partial class ReceiverMusicController : Node
{
    AudioStreamPlayer _player = null!;
    AudioStream[] _tracks = Array.Empty<AudioStream>();
    static readonly string[] TrackAssetKeys =
    {
        "audio.receiver.music.track01",
        "audio.receiver.music.track02",
        "audio.receiver.music.track03",
        "audio.receiver.music.track04",
        "audio.receiver.music.track05",
        "audio.receiver.music.track06"
    };
    public bool IsEnabled { get; private set; }
    public int TrackIndex { get; private set; }

    public override void _Ready()
    {
        _player = new AudioStreamPlayer();
        AddChild(_player);
        _tracks = new AudioStream[TrackAssetKeys.Length];
        for(int i=0;i<TrackAssetKeys.Length;i++)
        {
            var asset=AssetRegistry.Instance.GetRequiredAsset(TrackAssetKeys[i]);
            // Throws unless the type is exactly "audio" (ordinal, case-sensitive), so a
            // misregistered key fails at startup.
            if(!string.Equals(asset.Type,"audio",StringComparison.Ordinal))throw new InvalidOperationException($"Asset is not audio: {asset.AssetKey} ({asset.Type})");
            _tracks[i]=AssetRegistry.Instance.Load<AudioStream>(TrackAssetKeys[i]);
            // MP3 streams loop themselves; other stream types restart through HandleFinished.
            if(_tracks[i] is AudioStreamMP3 mp3)mp3.Loop=true;
        }
        _player.Stream=_tracks[TrackIndex];
        _player.Finished+=HandleFinished;
    }
    public override void _ExitTree()
    {
        // The null check covers a node removed before _Ready ran.
        if(_player!=null)_player.Finished-=HandleFinished;
    }
    public bool Toggle()
    {
        IsEnabled=!IsEnabled;
        if(IsEnabled)_player.Play();else _player.Stop();
        return IsEnabled;
    }
    public int SelectNextTrack()
    {
        _player.Stop();
        // Wraps around: with six tracks, index 5 becomes 0.
        TrackIndex=(TrackIndex+1)%_tracks.Length;
        _player.Stream=_tracks[TrackIndex];
        if(IsEnabled)_player.Play();
        return TrackIndex;
    }
    void HandleFinished(){if(IsEnabled)_player.Play();}
}
