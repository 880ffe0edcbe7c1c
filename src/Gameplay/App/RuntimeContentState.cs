/*
 * States of runtime content, and the kinds of notice shown about it.
 */
namespace MisaDex.Gameplay.App;

public enum RuntimeContentState
{
    BuiltIn,
    Cached,
    Refreshing,
    Current,
}

public enum RuntimeContentNoticeKind
{
    Hidden,
    Busy,
    Success,
    Warning,
}
