/*
 * Visual states of the image detail screen, and the actions offered by its ring and export panel.
 */
namespace MisaDex.Gameplay.Screens.ImageDetail;

public enum ImageDetailVisualState
{
    Clean,
    Ring,
    Export,
}

public enum ImageRingAction
{
    ToggleFavorite,
    OpenExport,
}

public enum ImageExportAction
{
    SelectPng,
    SelectJpg,
    SelectTiff,
    SelectWebp,
    SelectPathDemo,
    ExportImageDemo,
}
