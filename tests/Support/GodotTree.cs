namespace MisaDex.Tests.Support;

/// <summary>Tests that run a stand-in scene tree or mount into AssetRegistry share engine-wide state, so they run one at a time.</summary>
[CollectionDefinition(Collection)]
public sealed class GodotTree
{
    public const string Collection = "Godot scene tree";
}
