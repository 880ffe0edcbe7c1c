using Godot;
using MisaDex.Gameplay.Screens.Common;
using MisaDex.Gameplay.Screens.History;
using MisaDex.Gameplay.Screens.ImageDetail;
using MisaDex.Gameplay.Screens.ModelDetail;
using MisaDex.Gameplay.Screens.Reason;
using MisaDex.Gameplay.Screens.VideoDetail;

namespace MisaDex.Start;

/// <summary>
/// Stand-in for what the screens' scene files hold beyond the nodes the code finds by path: the
/// card slots of History and Likes, the Video arcs with their art and states, the actions the
/// scenes give the Image and Video buttons, the model frame and its viewer's input surface, the
/// letter's focusable reading scroll, and the Reason board's page parts and reward panel. The engine
/// would read these from the .tscn files, which are not written; the start program hands them to
/// the stand-in's scene loading.
/// </summary>
public static class StandInScenes
{
    public static void Register()
    {
        PackedScene.Contents["res://gameplay/screens/history/HistoryScreen.tscn"] = screen =>
        {
            AddCards(screen);
            foreach (var filter in new[] { HistoryRecordFilter.Image, HistoryRecordFilter.Video, HistoryRecordFilter.Scan })
                screen.AddChild(new HistoryFilterButton { Name = $"{filter}FilterButton", Filter = filter });
        };
        PackedScene.Contents["res://gameplay/screens/likes/LikesScreen.tscn"] = AddCards;
        PackedScene.Contents["res://gameplay/screens/image_detail/ImageDetailScreen.tscn"] = screen =>
        {
            AddButtons<ImageRingButton, ImageRingAction>(screen, ("LikedButton", ImageRingAction.ToggleFavorite),
                ("ExportButton", ImageRingAction.OpenExport), ("ExportLikedButton", ImageRingAction.ToggleFavorite));
            AddButtons<ImageExportButton, ImageExportAction>(screen, ("PngButton", ImageExportAction.SelectPng),
                ("JpgButton", ImageExportAction.SelectJpg), ("TiffButton", ImageExportAction.SelectTiff), ("WebpButton", ImageExportAction.SelectWebp),
                ("SelectPathButton", ImageExportAction.SelectPathDemo), ("ExportImageButton", ImageExportAction.ExportImageDemo));
        };
        PackedScene.Contents["res://gameplay/screens/video_detail/VideoDetailScreen.tscn"] = screen =>
        {
            screen.AddChild(Arc("ProgressArc", "ui.screen.video.arc.progress", 11, VideoDetailScreen.ProgressArcBounds));
            screen.AddChild(Arc("VolumeArc", "ui.screen.video.arc.volume", 6, VideoDetailScreen.VolumeArcBounds));
            AddButtons<VideoRingButton, VideoRingAction>(screen, ("LikedButton", VideoRingAction.ToggleFavorite),
                ("ExportButton", VideoRingAction.OpenExport), ("ExportLikedButton", VideoRingAction.ToggleFavorite));
            AddButtons<VideoExportButton, VideoExportAction>(screen, ("Mp4Button", VideoExportAction.SelectMp4),
                ("MovButton", VideoExportAction.SelectMov), ("MkvButton", VideoExportAction.SelectMkv), ("WebmButton", VideoExportAction.SelectWebm),
                ("SelectPathButton", VideoExportAction.SelectPathDemo), ("ExportVideoButton", VideoExportAction.ExportVideoDemo));
        };
        PackedScene.Contents["res://gameplay/screens/model_detail/ModelDetailScreen.tscn"] = screen =>
        {
            // The model frame is the display; the tuning readout and the save-error panel are laid out from its edges.
            var frame = screen.GetNode<Control>("ModelFrame");
            frame.Position = ModelDetailScreen.DisplayBounds.Position;
            frame.Size = ModelDetailScreen.DisplayBounds.Size;
            // The model viewer's input surface over its viewport, 512×512 on the stand-in as the viewport is.
            frame.GetNode<Control>("Viewer/InputSurface").Size = new Vector2(512, 512);
        };
        // The letter's reading scroll takes the focus the screen gives it, so Up and Down reach it.
        PackedScene.Contents["res://gameplay/screens/text_detail/TextDetailScreen.tscn"] = screen =>
            screen.GetNode<ScrollContainer>("ReadingScroll").FocusMode = Control.FocusModeEnum.All;
        PackedScene.Contents["res://gameplay/screens/reason/ReasonScreen.tscn"] = screen =>
        {
            // The board's parts lie on the page the graph viewport zooms and pans, in page coordinates;
            // the page lets a press on the empty board through to the viewport, which pans.
            var page = screen.GetNode<ReasonGraphViewport>("GraphViewport").GetNode<Control>("GraphPage");
            page.MouseFilter = Control.MouseFilterEnum.Pass;
            page.AddChild(new ReasonBoardDropSurface { Name = "DropSurface" });
            page.AddChild(new ReasonConnectionLayer { Name = "Connections" });
            page.AddChild(new Control { Name = "EvidenceCards" });
            // The reward panel at the lower right, where the guide's last step points.
            screen.AddChild(new Control { Name = "RewardPreview", Position = new Vector2(1810, 850), Size = new Vector2(360, 240) });
        };
    }

    /// <summary>Eleven card slots under Cards, in slot order.</summary>
    private static void AddCards(Node screen)
    {
        var cards = new Control { Name = "Cards" };
        for (var index = 0; index < 11; index++)
            cards.AddChild(new SignalPreviewCardButton { Name = $"Card{index}", Size = new Vector2(360, 200) });
        screen.AddChild(cards);
    }

    private static void AddButtons<TButton, TAction>(Node screen, params (string Name, TAction Action)[] buttons)
        where TButton : Node, new()
    {
        foreach (var (name, action) in buttons)
        {
            var button = new TButton { Name = name };
            button.Set("Action", Variant.From(action));
            screen.AddChild(button);
        }
    }

    private static VideoArcSliderControl Arc(string name, string prefix, int states, Rect2 bounds) => new()
    {
        Name = name, AssetKeyPrefix = prefix, StateCount = states, Position = bounds.Position, Size = bounds.Size,
    };
}
