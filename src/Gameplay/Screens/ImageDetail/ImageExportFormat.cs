/*
 * Image file formats offered for export.
 */
namespace MisaDex.Gameplay.Screens.ImageDetail;

public enum ImageExportFormat
{
    Png,
    Jpg,
    Tiff,
    Webp,
}
