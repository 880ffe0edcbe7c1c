namespace MisaDex.Gameplay.Screens.Common;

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
