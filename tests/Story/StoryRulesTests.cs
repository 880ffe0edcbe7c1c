using MisaDex.Gameplay.Story;
using MisaDex.Infrastructure.Persistence;
using MisaDex.Tests.Support;

namespace MisaDex.Tests.Story;

public sealed class StoryRulesTests
{
    /// <summary>
    /// The card IDs the board accepts; any other ID is rejected.
    /// </summary>
    private static readonly HashSet<string> Cards = ["a", "b", "c"];

    [Fact]
    public void PlacingOnATakenSlotSwapsOrSendsTheOccupantToTheTray()
    {
        var board = new ReasoningManager();
        StoryReasonSlot one = new(StoryReasonCategory.Human, 1), two = new(StoryReasonCategory.Human, 2);
        board.Place("a", one, Cards);
        board.Place("b", two, Cards);
        board.ToggleConnection("a", "b", Cards);

        // A placed card swaps with the occupant; links stay.
        Assert.Equal(new StoryPlacementChange(0, "b", one), board.Place("a", two, Cards));
        Assert.Equal((two, one), (board.Placements["a"], board.Placements["b"]));
        // A card from the tray sends the occupant back, with its links.
        Assert.Equal(new StoryPlacementChange(1, "a"), board.Place("c", two, Cards));
        Assert.False(board.IsPlaced("a"));
        Assert.Empty(board.Connections);

        // An unknown card, slot 5 in the Human category, and linking a card that is off the board
        // each throw.
        Assert.Throws<InvalidOperationException>(() => board.Place("d", one, Cards));
        Assert.Throws<ArgumentOutOfRangeException>(() => board.Place("a", new(StoryReasonCategory.Human, 5), Cards));
        Assert.Throws<InvalidOperationException>(() => board.ToggleConnection("a", "b", Cards));
    }

    [Fact]
    public void RestoreDropsEntriesThatCannotStand()
    {
        var board = new ReasoningManager();
        StoryReasonSlot one = new(StoryReasonCategory.Nature, 1);
        // Restore keeps only entries that can stand: b loses the slot a already holds, c has the
        // default slot, the null ID is dropped, and x is not a known card.
        board.Restore(
            [new("a", one), new("b", one), new("c", default), new(null!, new(StoryReasonCategory.Nature, 2)), new("x", new(StoryReasonCategory.Nature, 3))],
            [new("a", "b"), new("a", "x")],
            Cards);
        Assert.Equal(["a"], board.Placements.Keys);
        Assert.Empty(board.Connections);
    }

    [Fact]
    public void CatalogueDelaysFollowThePacing()
    {
        // One image signal whose delay is given only for the player-test pacing.
        const string json = """{"chapters":[{"id":"c","signals":[{"sequence":1,"id":"s1","code":"1","title":"T","kind":"image","receive_delay_seconds":{"player-test":90}}]}]}""";
        Assert.Equal(90, StoryCatalogReader.Parse(json, StoryPacingMode.PlayerTest).Chapters[0].Signals[0].ReceiveDelaySeconds);
        // Roadshow pacing has no entry, so the delay reads as null.
        Assert.Null(StoryCatalogReader.Parse(json, StoryPacingMode.Roadshow).Chapters[0].Signals[0].ReceiveDelaySeconds);
        // An unknown kind, and a second signal that reuses the ID s1, each make the catalogue
        // invalid.
        Assert.Throws<InvalidDataException>(() => StoryCatalogReader.Parse(json.Replace("image", "audio"), StoryPacingMode.PlayerTest));
        Assert.Throws<InvalidDataException>(() => StoryCatalogReader.Parse(json.Replace("}]}]}", "},{\"sequence\":2,\"id\":\"s1\",\"code\":\"2\",\"title\":\"T\",\"kind\":\"text\"}]}]}"), StoryPacingMode.PlayerTest));
        Assert.Throws<FileNotFoundException>(() => StoryCatalogReader.Load("res://game_data/story/missing.json", StoryPacingMode.PlayerTest));
    }

    [Fact]
    public void ShippedCatalogueOpensWithATextFirstContact()
    {
        var signals = StoryCatalogReader.Load("res://game_data/story/story_catalog_v1.json", StoryPacingMode.PlayerTest).Chapters.SelectMany(chapter => chapter.Signals).ToArray();
        Assert.Equal(StorySignalKind.Text, signals.Single(signal => signal.Id == StoryRuntimeManager.FirstContactStoryId).Kind);
        // Every signal kind appears in the shipped catalogue: the distinct kinds, once ordered,
        // must equal the enum's values.
        Assert.Equal(Enum.GetValues<StorySignalKind>(), signals.Select(signal => signal.Kind).Distinct().Order());
        Assert.Contains(signals, signal => signal.IsReasoningReward);
    }

    [Fact]
    public void StoreReadsExplicitNullsAsEmpty()
    {
        using var dir = new TempDir();
        var store = new StoryProgressJsonStore(Path.Combine(dir.Path, "p.json"));
        // Null items in a list are skipped, and null lists read as empty.
        File.WriteAllText(store.Path, """{"received_story_ids":[null,"a"],"prop_shots":null,"connections":[null],"purchase_intent_responses":null}""");
        var snapshot = store.LoadOrCreate();
        Assert.Equal(["a"], snapshot.ReceivedStoryIds);
        Assert.Empty(snapshot.PropShots);
        Assert.Empty(snapshot.Connections);
        Assert.Empty(snapshot.PurchaseIntentResponses);
    }
}
