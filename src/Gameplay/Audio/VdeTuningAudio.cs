/*
 * Drives a layered score from the signal bars and smoothed quality of a bound feedback object.
 * Bind stores the tuner and feedback, and SetActive turns per-frame work on or off. On the first
 * active Advance step it builds a private reverb bus and its child players; each later step
 * crossfades six looping layers and plays a harp cue when the bar count rises. Complete starts the
 * ending, which fades the layers, stops the loops at 2.5 seconds and then stops everything and
 * removes the bus. Unbind, which also runs on leaving the tree, frees the players and resets all
 * state so the node can be bound again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Godot;
using MisaDex.Gameplay.Screens.ModelDetail;

namespace MisaDex.Gameplay.Audio;

/// <summary>
/// Condition-bound looped layers, harp cues and a success tone for the
/// V-D-E triangle. A private bus keeps effects away from the shared mixers.
/// Playback stops and the bus is removed once the ending has run out.
/// </summary>
public partial class VdeTuningAudio : Node
{
    /// <summary>
    /// Length of the ending timeline; reaching it finishes playback, and only Unbind clears that.
    /// </summary>
    internal const float EndingDurationSeconds = 3.8f;
    private readonly List<AudioStreamPlayer> _players = new();
    private readonly AudioStreamPlayer[] _continuous = new AudioStreamPlayer[6];
    private readonly AudioStreamPlayer[] _harps = new AudioStreamPlayer[5];
    /// <summary>
    /// Linear gain per continuous layer; each step eases it toward a target and converts it to
    /// decibels for the player.
    /// </summary>
    private readonly float[] _gains = new float[6];
    /// <summary>
    /// Seconds left per harp level before that level may sound again; counted down by the capped
    /// step.
    /// </summary>
    private readonly float[] _levelCooldowns = new float[5];
    private AudioStreamPlayer? _success;
    private AudioEffectReverb? _reverb;
    private AnamorphosisTuner? _tuner;
    private VdeTuningFeedback? _feedback;
    private string _busName = string.Empty;
    /// <summary>
    /// _baselineOnResume makes the next active step take the current bar count as its reference, so
    /// bars gained while paused or unfocused trigger no harp.
    /// </summary>
    private bool _active, _completed, _finished, _baselineOnResume;
    private int _lastBars;
    private float _time;
    /// <summary>Tests drive simulated seconds without a live SceneTree.</summary>
    internal bool ManualAdvancement { get; set; }
    internal int HarpCueCount { get; private set; }
    internal int LastHarpLevel { get; private set; }
    internal int MelodyLevel { get; private set; }
    internal float GainForVoice(int voice) => _gains[voice];
    internal int SuccessCueCount { get; private set; }
    internal bool PlaybackPaused { get; private set; } = true;
    internal bool IsEnding => _completed && !_finished;
    internal float EndingSeconds { get; private set; }
    internal bool IsBound => _tuner is not null;
    internal bool IsBoundTo(AnamorphosisTuner tuner) => ReferenceEquals(_tuner, tuner);
    internal string BusName => _busName;
    internal int PlayerCount => _players.Count;
    /// <summary>
    /// Reports zero until EnsurePlayers has filled the layers, and slot 0 is filled first.
    /// </summary>
    internal int ContinuousLayerCount => _continuous[0] is not null ? _continuous.Length : 0;
    internal int PlayingLayerCount => _players.Count(player => player.Playing);
    internal bool IsCleanedUp => _players.Count == 0 && string.IsNullOrEmpty(_busName);

    internal void Bind(AnamorphosisTuner tuner, VdeTuningFeedback feedback)
    {
        ArgumentNullException.ThrowIfNull(tuner);
        ArgumentNullException.ThrowIfNull(feedback);
        // Rebinding first tears down any players and bus from an earlier binding.
        Unbind();
        _tuner = tuner;
        _feedback = feedback;
        _lastBars = feedback.SignalBars;
        _baselineOnResume = true;
    }

    /// <summary>A closed or inactive modal remains connected but does no work.</summary>
    public void SetActive(bool active)
    {
        // Activation needs a bound tuner and is refused once the ending has finished.
        _active = active && IsBound && !_finished;
        SetProcess(_active);
        if (!_active)
        {
            _baselineOnResume = true;
            if (_feedback is not null) _lastBars = _feedback.SignalBars;
            Pause(true);
        }
    }

    public override void _Process(double delta)
    {
        if (ManualAdvancement) return;
        // Window focus is passed in so that losing focus pauses audio the same way an inactive
        // modal does.
        Advance((float)delta, GetWindow().HasFocus());
    }

    private const float MaxAdvanceSeconds = 0.05f;

    /// <summary>
    /// Advance by one step of at most <see cref="MaxAdvanceSeconds"/>; longer
    /// host frames are capped.
    /// </summary>
    internal void Advance(float seconds, bool hasFocus)
    {
        // Non-finite, zero or negative steps are ignored, leaving every timer unchanged.
        if (_tuner is null || _feedback is null || _finished || !float.IsFinite(seconds) || seconds <= 0)
            return;
        var bars = _feedback.SignalBars;
        if (!_active || !hasFocus)
        {
            _lastBars = bars;
            _baselineOnResume = true;
            Pause(true);
            return;
        }
        // Players are built lazily; outside the scene tree nothing is built and the loop slots
        // stay null.
        EnsurePlayers();
        Pause(false);
        MelodyLevel = bars;
        // Capping the step keeps a long hitch from jumping fades or the ending, e.g. a 0.2 s frame
        // advances only 0.05 s.
        var step = Mathf.Min(seconds, MaxAdvanceSeconds);
        _time += step;
        for (var index = 0; index < _levelCooldowns.Length; index++)
            _levelCooldowns[index] = Mathf.Max(0f, _levelCooldowns[index] - step);
        if (_baselineOnResume) { _lastBars = bars; _baselineOnResume = false; }
        // A harp sounds only on a rise in bars, before completion, for levels 1 to 5, and once
        // that level's 0.22 s cooldown has lapsed; a jump from 2 to 4 plays level 4 only.
        if (!_completed && bars > _lastBars && bars is >= 1 and <= 5 && _levelCooldowns[bars - 1] <= 0f)
        {
            PlayHarp(bars);
            _levelCooldowns[bars - 1] = 0.22f;
        }
        _lastBars = bars;
        var quality = Mathf.Clamp(_feedback.SmoothedQuality, 0f, 1f);
        // The start fade-in reaches full level 0.28 s after the first active step.
        var envelope = Smooth(_time / 0.28f);
        if (_completed)
        {
            EndingSeconds = Mathf.Min(EndingDurationSeconds, EndingSeconds + step);
            // During the ending the envelope falls to zero over 1.8 s, e.g. at 0.9 s Smooth(0.5)
            // gives 0.5.
            envelope *= Smooth(1f - EndingSeconds / 1.8f);
            if (_reverb is not null)
                _reverb.Wet = 0.2f * Smooth((EndingDurationSeconds - EndingSeconds) / 0.35f);
            if (EndingSeconds >= 2.5f)
                foreach (var player in _continuous) player?.Stop();
            if (EndingSeconds >= EndingDurationSeconds)
            {
                _finished = true;
                _active = false;
                foreach (var player in _players) player.Stop();
                Pause(true);
                RemoveBus();
                SetProcess(false);
                return;
            }
        }
        // Easing factor scaled by step length; at 0.05 s it is about 0.39, so each gain closes 39
        // percent of its gap.
        var blend = 1f - Mathf.Exp(-10f * step);
        for (var index = 0; index < _continuous.Length; index++)
        {
            // Layer 0 is a base that grows as quality drops, from 0.35 at quality 1 to 0.8 at
            // quality 0. The layer whose index equals the bar count targets full level and the
            // rest target silence, so at 0 bars only the base sounds.
            var target = (index == 0 ? 0.35f + 0.45f * (1f - quality)
                : index == bars ? 1f : 0f) * envelope;
            _gains[index] = Mathf.Lerp(_gains[index], target, blend);
            var player = _continuous[index];
            // Flooring at 0.0001 keeps a silent layer at -80 dB instead of negative infinity.
            if (player is not null) player.VolumeDb = Mathf.LinearToDb(Math.Max(0.0001f, _gains[index]));
        }
    }

    /// <summary>
    /// Play the success tone once, preserving a closed-modal pause.
    /// </summary>
    public void Complete()
    {
        // Only an active node whose tuner is in the Solved phase can start the ending, and only
        // once per binding.
        if (!_active || _completed || _tuner?.Phase != AnamorphosisPhase.Solved) return;
        EnsurePlayers();
        _completed = true;
        EndingSeconds = 0f;
        SuccessCueCount++;
        if (_success is not null)
        {
            _success.Play();
            // The tone starts but keeps the current pause state, so a paused modal holds it until
            // resumed.
            _success.StreamPaused = PlaybackPaused;
        }
    }

    private void PlayHarp(int level)
    {
        if (level is < 1 or > 5) return;
        HarpCueCount++;
        LastHarpLevel = level;
        _harps[level - 1]?.Play();
    }

    private void EnsurePlayers()
    {
        // A non-empty player list means the bus is already built.
        if (_players.Count > 0 || !IsInsideTree()) return;
        // The instance id keeps bus names distinct between several of these nodes.
        _busName = $"VdeTuning-{GetInstanceId()}";
        AudioServer.AddBus();
        // AddBus appends, so the new bus sits at the last index.
        var bus = AudioServer.BusCount - 1;
        AudioServer.SetBusName(bus, _busName);
        AudioServer.SetBusSend(bus, "Master");
        AudioServer.SetBusVolumeDb(bus, -1.5f);
        _reverb = new AudioEffectReverb
        {
            PredelayMsec = 70, PredelayFeedback = 0.2f, RoomSize = 0.7f,
            Damping = 0.65f, Spread = 0.85f, Hipass = 0.1f, Dry = 0.86f, Wet = 0.2f,
        };
        AudioServer.AddBusEffect(bus, _reverb);
        // The bus starts muted; Pause unmutes it when playback resumes.
        AudioServer.SetBusMute(bus, true);
        for (var index = 0; index < _continuous.Length; index++)
        {
            var voice = (VdeTuningVoice)index;
            _continuous[index] = Player(voice.ToString(), VdeTuningSoundBank.Loop(voice), -80f);
            // Every loop starts and pauses at once, so all layers resume from the same point.
            _continuous[index].Play();
            _continuous[index].StreamPaused = true;
        }
        for (var level = 1; level <= 5; level++)
            _harps[level - 1] = Player($"Harp{level}", VdeTuningSoundBank.Harp(level), 0f);
        _success = Player("SuccessStrings", VdeTuningSoundBank.Success(), 0f);
    }

    private AudioStreamPlayer Player(string name, AudioStreamWav stream, float volume)
    {
        var player = new AudioStreamPlayer { Name = name, Stream = stream, Bus = _busName,
            VolumeDb = volume, MaxPolyphony = 1, ProcessMode = ProcessModeEnum.Always };
        AddChild(player);
        _players.Add(player);
        return player;
    }

    private void Pause(bool paused)
    {
        PlaybackPaused = paused;
        foreach (var player in _continuous)
            if (player is not null) player.StreamPaused = paused;
        if (_success is not null) _success.StreamPaused = paused;
        // Harps are stopped rather than paused, so a cut-off cue does not resume later.
        if (paused) foreach (var player in _harps) player?.Stop();
        // The bus is looked up by name because indexes shift when other buses are removed.
        var index = string.IsNullOrEmpty(_busName) ? -1 : AudioServer.GetBusIndex(_busName);
        if (index >= 0) AudioServer.SetBusMute(index, paused);
    }

    private void RemoveBus()
    {
        var index = string.IsNullOrEmpty(_busName) ? -1 : AudioServer.GetBusIndex(_busName);
        if (index >= 0) AudioServer.RemoveBus(index);
        _busName = string.Empty;
        _reverb?.Dispose();
        _reverb = null;
    }

    public void Unbind()
    {
        SetProcess(false);
        foreach (var player in _players)
        {
            player.Stop();
            player.Stream = null;
            RemoveChild(player);
            player.Free();
        }
        _players.Clear();
        Array.Clear(_continuous);
        Array.Clear(_harps);
        Array.Clear(_gains);
        Array.Clear(_levelCooldowns);
        _success = null;
        RemoveBus();
        _tuner = null;
        _feedback = null;
        _active = _completed = _finished = _baselineOnResume = false;
        PlaybackPaused = true;
        _time = EndingSeconds = 0f;
        MelodyLevel = SuccessCueCount = LastHarpLevel = HarpCueCount = _lastBars = 0;
    }

    /// <summary>
    /// The bus lives in the global AudioServer, so leaving the tree must release it along with the
    /// players.
    /// </summary>
    public override void _ExitTree() => Unbind();

    private static float Smooth(float value)
    {
        value = Mathf.Clamp(value, 0f, 1f);
        // Smoothstep on the clamped value, 3v² − 2v³; e.g. 0.25 gives 0.15625.
        return value * value * (3f - 2f * value);
    }
}
