using System;
using MisaDex.Gameplay.Receiver;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.ImageDetail;
using MisaDex.Gameplay.Screens.ModelDetail;
using MisaDex.Gameplay.Screens.TextDetail;
using MisaDex.Gameplay.Screens.VideoDetail;
using MisaDex.Gameplay.Story;

namespace MisaDex.Gameplay.App;

/// <summary>
/// Opens a signal's detail screen by its kind and sets the receiver's hardware to match. A model
/// that is not decrypted yet opens with its tuning puzzle; outside a preview, solving it is saved.
/// </summary>
public sealed class SignalDetailPresenter
{
    private const string UnstableCoreSignalId = "story.ch01.signal27";
    private readonly MainScreenNavigator _navigator;
    private readonly ReceiverShell _receiverShell;
    private readonly MainSessionState _sessionState;
    private readonly Func<string, bool> _hasModelDecrypted;

    public SignalDetailPresenter(MainScreenNavigator navigator, ReceiverShell receiverShell, MainSessionState sessionState,
        Func<string, bool> hasModelDecrypted)
    {
        _navigator = navigator ?? throw new ArgumentNullException(nameof(navigator));
        _receiverShell = receiverShell ?? throw new ArgumentNullException(nameof(receiverShell));
        _sessionState = sessionState ?? throw new ArgumentNullException(nameof(sessionState));
        _hasModelDecrypted = hasModelDecrypted ?? throw new ArgumentNullException(nameof(hasModelDecrypted));
    }

    public bool TryShow(StorySignalDefinition signal, bool preview, bool revealText)
    {
        ArgumentNullException.ThrowIfNull(signal);
        var isFavorite = _sessionState.IsFavorite(signal);
        switch (signal.Kind)
        {
            case StorySignalKind.Text:
                _receiverShell.SetHardwareMode(ReceiverHardwareMode.Default);
                _navigator.ShowConfigured<TextDetailScreen>(MainScreenId.TextDetail, screen => screen.Configure(signal, revealText));
                return true;
            case StorySignalKind.Image:
                _receiverShell.SetHardwareMode(ReceiverHardwareMode.Image);
                _navigator.ShowConfigured<ImageDetailScreen>(MainScreenId.ImageDetail, screen => screen.Configure(signal, isFavorite));
                return true;
            case StorySignalKind.Video:
                _receiverShell.SetHardwareMode(ReceiverHardwareMode.Video);
                _navigator.ShowConfigured<VideoDetailScreen>(MainScreenId.VideoDetail, screen => screen.Configure(signal, isFavorite));
                return true;
            case StorySignalKind.Model:
                _receiverShell.SetHardwareMode(ReceiverHardwareMode.Model);
                _navigator.ShowConfigured<ModelDetailScreen>(MainScreenId.ModelDetail, screen =>
                {
                    screen.Configure(signal, isFavorite);
                    // Prop cards are collected from a decrypted model, so only parent models are tuned.
                    if (!signal.IsPropCard && !_hasModelDecrypted(signal.Id))
                        screen.ConfigureChaos(ChaosFor(signal), persistDecryption: !preview);
                });
                return true;
            default:
                return false;
        }
    }

    /// <summary>The unstable core collapses in three stages; every other model is one puzzle seeded by its sequence.</summary>
    private static VdeChaosSettings ChaosFor(StorySignalDefinition signal) => signal.Id == UnstableCoreSignalId
        ? new VdeChaosSettings { Seed = signal.Sequence, Effect = VdeEffectId.FourDClusters, ContinuousCollapse = true }
        : new VdeChaosSettings { Seed = signal.Sequence };
}
