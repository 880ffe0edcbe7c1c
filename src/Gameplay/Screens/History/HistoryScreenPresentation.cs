/*
 * Filters for history records and scans, and the two visual states of the history screen.
 */
namespace MisaDex.Gameplay.Screens.History;

public enum HistoryRecordFilter
{
    All,
    Image,
    Video,
    Scan,
}

public enum HistoryScanFilter
{
    All,
    Scene,
    Prop,
}

public enum HistoryScreenVisualState
{
    Clean,
    Ring,
}
