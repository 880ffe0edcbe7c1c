using MisaDex.Gameplay.Story;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>What a screen asks the app to do; Signal is the payload of the signal-bound kinds.</summary>
public sealed record MainScreenIntent(MainScreenIntentKind Kind, StorySignalDefinition? Signal = null);

public enum MainScreenId
{
    Main,
    History,
    Likes,
    Reason,
    Settings,
    ImageDetail,
    VideoDetail,
    ModelDetail,
    TextDetail,
}

/// <summary>
/// ExitApplication is zero, so an unset intent kind means exit.
/// </summary>
public enum MainScreenIntentKind
{
    ExitApplication,
    ReturnToMain,
    OpenSignalDetail,
    ToggleFavorite,
    CaptureProp,
    OpenSystem,
    OpenReason,
    OpenLikes,
    OpenHistory,
    OpenReceive,
    ShowEdgeWidget,
    SurveyAssetExport,
    ReceiveReasoningReward,
    DecryptModel,
}
