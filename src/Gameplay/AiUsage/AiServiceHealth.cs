/*
 * The health levels an AI service can be reported at, with Unknown as a fallback.
 */
namespace MisaDex.Gameplay.AiUsage;

public enum AiServiceHealth
{
    Operational,
    Degraded,
    PartialOutage,
    MajorOutage,
    Maintenance,
    Unknown,
}
