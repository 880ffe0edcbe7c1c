/*
 * Forwards gameplay events as BetaLogAction records to a callback supplied at construction,
 * ignoring its bool result. IsValid accepts an action only if every present field is a short ASCII
 * identifier and any value is finite.
 */
using System;
using System.Linq;

namespace MisaDex.Gameplay.Telemetry;

public sealed record BetaLogContext(string ClientVersion, string ContentVersion, string Platform);

public sealed record BetaLogAction(string Event, string? ScreenId = null, string? ObjectId = null, string? Result = null, string? TargetId = null, double? Value = null)
{
    /// <summary>
    /// Session start and end event names fail validation even when well formed.
    /// </summary>
    internal bool IsValid =>
        IsIdentifier(Event) && IsOptionalIdentifier(ScreenId) && IsOptionalIdentifier(ObjectId) &&
        IsOptionalIdentifier(Result) && IsOptionalIdentifier(TargetId) &&
        (!Value.HasValue || double.IsFinite(Value.Value)) &&
        Event is not "session_start" and not "session_end";

    /// <summary>
    /// Allows 1 to 96 ASCII letters, digits, underscores, hyphens or dots; a colon fails.
    /// </summary>
    internal static bool IsIdentifier(string? value) =>
        !string.IsNullOrEmpty(value) &&
        value.Length <= 96 &&
        value.All(character => char.IsAsciiLetterOrDigit(character) || character is '_' or '-' or '.');

    private static bool IsOptionalIdentifier(string? value) => value is null || IsIdentifier(value);
}

internal sealed record BetaLogEntry(int SchemaVersion, string PlayerId, string SessionId, string Scope, string ClientVersion, string ContentVersion, string Platform, long Sequence, DateTimeOffset UtcTime, double ElapsedMs, string Event, string? ScreenId, string? ObjectId, string? Result, string? TargetId, double? Value);

public sealed class BetaTelemetry
{
    private readonly Func<BetaLogAction, bool>? _record;

    /// <summary>
    /// No callback, so Record returns before building any action.
    /// </summary>
    public static BetaTelemetry Disabled { get; } = new(null);

    public BetaTelemetry(Func<BetaLogAction, bool>? record)
    {
        _record = record;
    }

    public void Record(string name, string? screen = null, string? id = null, string? result = null, string? target = null, double? value = null)
    {
        if (_record is null)
        {
            return;
        }

        // Exceptions from the callback are swallowed so telemetry cannot interrupt the caller.
        try
        {
            _record(new BetaLogAction(name, screen, NormalizeId(id), result, NormalizeId(target), value));
        }
        catch
        {
        }
    }

    /// <summary>
    /// Rewrites the colon prefix to a dot so ids can pass IsIdentifier: prop-shot:crate becomes
    /// prop-shot.crate.
    /// </summary>
    internal static string? NormalizeId(string? id) =>
        id?.StartsWith("prop-shot:", StringComparison.Ordinal) == true
            ? "prop-shot." + id["prop-shot:".Length..]
            : id;
}
