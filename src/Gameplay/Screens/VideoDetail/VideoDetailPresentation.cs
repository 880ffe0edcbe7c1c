/*
 * Visual states of the video detail screen, and the actions offered by its ring and export panel.
 */
namespace MisaDex.Gameplay.Screens.VideoDetail;

public enum VideoDetailVisualState
{
    Clean,
    Ring,
    Export,
}

public enum VideoRingAction
{
    ToggleFavorite,
    OpenExport,
}

public enum VideoExportAction
{
    SelectMp4,
    SelectMov,
    SelectMkv,
    SelectWebm,
    SelectPathDemo,
    ExportVideoDemo,
}
