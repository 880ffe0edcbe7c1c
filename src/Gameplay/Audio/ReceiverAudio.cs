/*
 * The receiver's sound-effect player, its cue list, and internal tuning voice kinds.
 */
namespace MisaDex.Gameplay.Audio;

public interface IReceiverSfx
{
    void Play(ReceiverSfx cue);
}

public enum ReceiverSfx
{
    UiClick,
    MessageNotification,
    PaperAcquire,
    ImageDragStart,
}

internal enum VdeTuningVoice
{
    Background,
    PianoMelody,
    HarpMelody,
    DialogueMelody,
    StringMelody,
    EnsembleMelody,
}
