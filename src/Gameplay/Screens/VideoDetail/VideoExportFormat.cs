/*
 * Video container formats offered for export.
 */
namespace MisaDex.Gameplay.Screens.VideoDetail;

public enum VideoExportFormat
{
    Mp4,
    Mov,
    Mkv,
    Webm,
}
