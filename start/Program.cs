// The start program of the stand-in build: the engine's part and no more. It loads the main scene
// (MainScene), runs frames on the stand-in clock, with awaited work resuming on them as in the
// engine, and takes typed commands from standard input (StandInHost).
using Godot;
using MisaDex.Start;

StandInScenes.Register();
SynchronizationContext.SetSynchronizationContext(new GodotSynchronizationContext());
var tree = new SceneTree();
MainScene.Start(tree);
new StandInHost(tree, Console.Out).Run(Console.In);
return tree.ExitCode ?? 0;
