/*
 * Outcomes of a desktop window request: applied, unchanged, refused, failed or busy.
 */
namespace MisaDex.Gameplay.App;

public enum DesktopWindowCoordinationResult
{
    Applied,
    NoChange,
    Rejected,
    OperationFailed,
    Busy,
}
