// What Godot's source generator writes for MainFlowController's [Signal] (stand-in build only).
using Godot;

namespace MisaDex.Gameplay.App;

public partial class MainFlowController
{
    public event NavigationIntentRequestedEventHandler? NavigationIntentRequested;

    public new class SignalName : Control.SignalName
    {
        public static readonly StringName NavigationIntentRequested = "NavigationIntentRequested";
    }
}
