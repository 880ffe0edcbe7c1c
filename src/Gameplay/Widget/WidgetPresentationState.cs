/*
 * Internal widget states: not set up, ready, or failed.
 */
namespace MisaDex.Gameplay.Widget;

internal enum WidgetPresentationState
{
    Uninitialized,
    Ready,
    Failed,
}
