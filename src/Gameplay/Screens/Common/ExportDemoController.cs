using System;
using System.Collections.Generic;
using Godot;

namespace MisaDex.Gameplay.Screens.Common;

/// <summary>
/// The export dialog of the image and video screens, a UI demo: a format can be chosen and the path
/// and export buttons answer with demo text, but no folder picker opens and no file is written.
/// The dialog panel is the export background's own artwork cut out at the dialog bounds, so it can
/// move on its own above the background.
/// </summary>
public sealed class ExportDemoController<TFormat> where TFormat : struct, Enum
{
    private static readonly Color SelectedModulate = new(0.72f, 1f, 1f, 1f);
    private readonly TextureRect _dialog;
    private readonly BaseButton _exportFavoriteButton;
    private readonly TextureRect _arcIndicator;
    private readonly Label _pathValue;
    private readonly Label _status;
    private readonly IReadOnlyList<BaseButton> _allButtons;
    private readonly IReadOnlyList<BaseButton> _formatButtons;
    private readonly IReadOnlyList<TFormat> _formats;

    public TFormat SelectedFormat { get; private set; }

    public ExportDemoController(
        TextureRect dialog,
        Texture2D? exportBackground,
        Rect2 dialogBounds,
        BaseButton exportFavoriteButton,
        TextureRect arcIndicator,
        Label pathValue,
        Label status,
        IReadOnlyList<BaseButton> allButtons,
        IReadOnlyList<BaseButton> formatButtons,
        IReadOnlyList<TFormat> formats,
        TFormat initial)
    {
        _dialog = dialog ?? throw new ArgumentNullException(nameof(dialog));
        _exportFavoriteButton = exportFavoriteButton ?? throw new ArgumentNullException(nameof(exportFavoriteButton));
        _arcIndicator = arcIndicator ?? throw new ArgumentNullException(nameof(arcIndicator));
        _pathValue = pathValue ?? throw new ArgumentNullException(nameof(pathValue));
        _status = status ?? throw new ArgumentNullException(nameof(status));
        _allButtons = allButtons ?? throw new ArgumentNullException(nameof(allButtons));
        _formatButtons = formatButtons ?? throw new ArgumentNullException(nameof(formatButtons));
        _formats = formats ?? throw new ArgumentNullException(nameof(formats));
        // Button i selects format i, so both lists must be the same length.
        if (_formatButtons.Count != _formats.Count)
            throw new ArgumentException("Each export format needs exactly one button.", nameof(formatButtons));

        _dialog.Position = dialogBounds.Position;
        _dialog.Size = dialogBounds.Size;
        _dialog.Texture = exportBackground is null ? null : new AtlasTexture { Atlas = exportBackground, Region = dialogBounds };
        _pathValue.Text = "NO FOLDER SELECTED";
        SelectFormat(initial);
    }

    public void SelectFormat(TFormat format)
    {
        var selected = IndexOf(format);
        if (selected < 0) throw new ArgumentOutOfRangeException(nameof(format), format, "Not an offered export format.");
        SelectedFormat = format;
        for (var index = 0; index < _formatButtons.Count; index++)
        {
            _formatButtons[index].ButtonPressed = index == selected;
            _formatButtons[index].Modulate = index == selected ? SelectedModulate : Colors.White;
        }
        _status.Text = $"FORMAT {FormatName} SELECTED";
    }

    /// <summary>Stands in for a folder picker: only the path field changes.</summary>
    public void ShowPathSelectionDemo()
    {
        _pathValue.Text = "DEMO FOLDER (NOT SELECTABLE)";
        _status.Text = "PATH SELECTION IS A DEMO";
    }

    /// <summary>Shows what an export would do; nothing is written.</summary>
    public void ShowExportPreview() => _status.Text = $"PREVIEW ONLY: {FormatName} EXPORT, NO FILE WRITTEN";

    public void SetVisible(bool visible)
    {
        _dialog.Visible = visible;
        foreach (var button in _allButtons) button.Visible = visible;
        // An indicator whose artwork failed to load stays hidden.
        _arcIndicator.Visible = visible && _arcIndicator.Texture is not null;
        _exportFavoriteButton.Visible = visible;
        _pathValue.Visible = visible;
        _status.Visible = visible;
    }

    private string FormatName => SelectedFormat.ToString().ToUpperInvariant();

    private int IndexOf(TFormat format)
    {
        for (var index = 0; index < _formats.Count; index++)
        {
            if (EqualityComparer<TFormat>.Default.Equals(_formats[index], format)) return index;
        }
        return -1;
    }
}
