/*
 * Holds a story signal and its favorite flag for a main screen. ConfigureSignal sets both once,
 * before the screen readies, and they are then read through Signal or RequireConfiguredSignal.
 * RequireConfiguredSignal marks that ready has started, after which ConfigureSignal throws.
 * Outside favorite updates go through ApplyFavoriteState, which hides any error notice and calls
 * the OnFavoriteStateChanged hook. ShowFavoriteError builds that notice label the first time it is
 * needed.
 */
using System;
using MisaDex.Gameplay.Story;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

public abstract partial class SignalScreenBase : MainScreenBase
{
    private StorySignalDefinition? _signal;
    private bool _isFavorite;
    private bool _readyStarted;
    private Label? _favoriteNotice;
    public bool HasConfiguredSignal => _signal is not null;
    public StorySignalDefinition Signal =>
        _signal ?? throw new InvalidOperationException($"{GetType().Name} must be configured with a Signal before entering the scene tree.");
    protected bool FavoriteState => _isFavorite;
    internal bool ExportSurveyEnabled { get; set; }

    protected bool RequestExportSurvey(StorySignalDefinition? asset = null)
    {
        // Returns false without requesting anything, so callers can tell that no export was
        // started.
        if (!ExportSurveyEnabled)
        {
            return false;
        }

        // With no asset given, the configured signal is exported, which throws if none was
        // configured.
        RequestIntent(MainScreenIntentKind.SurveyAssetExport, asset ?? Signal);
        return true;
    }

    public void ApplyFavoriteState(bool isFavorite)
    {
        _isFavorite = isFavorite;
        if (_favoriteNotice is not null)
        {
            // A new favorite state hides an earlier error notice, and it stays hidden until
            // ShowFavoriteError runs again.
            _favoriteNotice.Visible = false;
        }
        OnFavoriteStateChanged(isFavorite);
    }

    public void ShowFavoriteError(string message)
    {
        if (_favoriteNotice is null)
        {
            // Built only on the first error and reused afterwards, so repeated errors just replace
            // the text.
            _favoriteNotice = new Label
            {
                Name = "FavoriteNotice",
                Position = new Vector2(850, 1155),
                Size = new Vector2(1120, 52),
                MouseFilter = Control.MouseFilterEnum.Ignore,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                ZIndex = 20
            };
            _favoriteNotice.AddThemeFontSizeOverride("font_size", 22);
            _favoriteNotice.AddThemeColorOverride("font_color", new Color(1.0f, 0.8f, 0.4f, 1));
            _favoriteNotice.AddThemeStyleboxOverride("normal", new StyleBoxFlat
            {
                BgColor = new Color(0.02f, 0.04f, 0.05f, 0.96f),
                ContentMarginLeft = 12,
                ContentMarginRight = 12
            });
            AddChild(_favoriteNotice);
        }

        _favoriteNotice.Text = message;
        _favoriteNotice.Visible = true;
    }

    protected void ConfigureSignal(
        StorySignalDefinition signal,
        bool isFavorite,
        params StorySignalKind[] allowedKinds)
    {
        ArgumentNullException.ThrowIfNull(signal);
        ArgumentNullException.ThrowIfNull(allowedKinds);
        if (_readyStarted)
        {
            throw new InvalidOperationException($"{GetType().Name} cannot be configured after Ready has started.");
        }
        // An empty kinds list rejects every signal; passing a single kind refuses a signal of any
        // other kind.
        if (allowedKinds.Length == 0 || Array.IndexOf(allowedKinds, signal.Kind) < 0)
        {
            throw new ArgumentException(
                $"{GetType().Name} does not accept Signal kind {signal.Kind}: {signal.Id}",
                nameof(signal));
        }

        _signal = signal;
        _isFavorite = isFavorite;
    }

    protected StorySignalDefinition RequireConfiguredSignal()
    {
        // The flag is set before Signal is read, so even if that read throws, later
        // ConfigureSignal calls are refused.
        _readyStarted = true;
        return Signal;
    }

    protected virtual void OnFavoriteStateChanged(bool isFavorite)
    {
    }
}
