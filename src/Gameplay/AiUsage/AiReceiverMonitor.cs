namespace MisaDex.Gameplay.AiUsage;

public sealed record AiSlotBinding(string ProviderId, AiSlotMetric Metric);

public sealed record AiProviderSetting(string ProviderId, bool Enabled);

/// <summary>
/// Which providers are monitored and what each of the three receiver slots shows.
/// </summary>
public sealed record AiReceiverSettings(IReadOnlyList<AiProviderSetting> Providers, IReadOnlyList<AiSlotBinding> Slots)
{
    public static AiReceiverSettings Default { get; } = new(
        [new("codex", true), new("claude", true)],
        [new("codex", AiSlotMetric.Quota), new("codex", AiSlotMetric.TodayTokens), new("codex", AiSlotMetric.Status)]);

    /// <summary>
    /// A provider the settings do not list is off.
    /// </summary>
    public AiProviderSetting Provider(string providerId) =>
        Providers.FirstOrDefault(provider => provider.ProviderId == providerId) ?? new(providerId, false);
}

/// <summary>
/// One provider as the settings screen shows it. Status is "CONNECTED" after a live read.
/// </summary>
public sealed record AiReceiverProviderView(bool Enabled, bool Busy, string Status);

/// <summary>
/// The settings side of the receiver: switches providers on and off, binds slots and runs a
/// provider's refresh on request. Every change is saved and announced through Changed.
/// </summary>
public sealed class AiReceiverMonitor
{
    private readonly Func<string, Task> _refresh;
    private readonly Action _settingsChanged;
    private readonly Dictionary<string, AiUsageRefreshOutcome> _outcomes = new(StringComparer.Ordinal);
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);

    internal AiReceiverMonitor(AiReceiverSettings settings, Func<string, Task> refresh, Action settingsChanged)
    {
        Settings = settings;
        _refresh = refresh;
        _settingsChanged = settingsChanged;
    }

    public event Action? Changed;

    public AiReceiverSettings Settings { get; private set; }

    /// <summary>
    /// Why the last refresh could not run; null after one that ran.
    /// </summary>
    public string? Warning { get; private set; }

    public void SetEnabled(string providerId, bool enabled, DateTimeOffset now)
    {
        Settings = Settings with
        {
            Providers = Settings.Providers.Where(provider => provider.ProviderId != providerId)
                .Append(new AiProviderSetting(providerId, enabled)).ToArray(),
        };
        _settingsChanged();
        Changed?.Invoke();
        // A provider switched on is read at once rather than at the next periodic refresh.
        if (enabled)
            _ = Connect(providerId, now);
    }

    public async Task Connect(string providerId, DateTimeOffset now)
    {
        if (!Settings.Provider(providerId).Enabled || !_busy.Add(providerId))
            return;
        Changed?.Invoke();
        try
        {
            await _refresh(providerId);
        }
        finally
        {
            _busy.Remove(providerId);
            Changed?.Invoke();
        }
    }

    public void SetSlot(int index, AiSlotBinding binding)
    {
        ArgumentNullException.ThrowIfNull(binding);
        var slots = Settings.Slots.ToArray();
        slots[index] = binding;
        Settings = Settings with { Slots = slots };
        _settingsChanged();
        Changed?.Invoke();
    }

    public AiReceiverProviderView? View(string providerId)
    {
        var enabled = Settings.Provider(providerId).Enabled;
        var status = !enabled ? "OFF" : !_outcomes.TryGetValue(providerId, out var outcome) ? "WAITING" : outcome switch
        {
            AiUsageRefreshOutcome.Fresh => "CONNECTED",
            AiUsageRefreshOutcome.Stale => "OLD DATA",
            AiUsageRefreshOutcome.Unavailable => "NOT CONNECTED",
            _ => "ERROR",
        };
        return new AiReceiverProviderView(enabled, _busy.Contains(providerId), status);
    }

    internal void Report(string providerId, AiUsageRefreshOutcome? outcome, string? warning)
    {
        if (outcome is { } value)
            _outcomes[providerId] = value;
        Warning = warning;
        Changed?.Invoke();
    }
}
