// The start program of the stand-in build: the engine's part and no more. It builds the main
// scene (MainFlowController as its root, with the optional RuntimeContent node the scene holds;
// the rest of the scene's nodes are created as the code looks them up), runs frames on the
// stand-in clock and takes typed commands from standard input (see StandInHost).
using Godot;
using MisaDex.Gameplay.App;
using MisaDex.Start;

var tree = new SceneTree();
var main = new MainFlowController { Name = "Main" };
main.AddChild(new RuntimeContentController { Name = "RuntimeContent" });
tree.Root.AddChild(main);
new StandInHost(tree, Console.Out).Run(Console.In);
return tree.ExitCode ?? 0;
