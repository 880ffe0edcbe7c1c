/*
 * The kinds of preview a signal can show: image, video, scan or model.
 */
namespace MisaDex.Gameplay.Screens.Common;

public enum SignalPreviewKind
{
    Image,
    Video,
    Scan,
    Model,
}
