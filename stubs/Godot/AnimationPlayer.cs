// Stand-in for the Godot engine (GodotSharp 4.4.1): an animation player keeps which animation it
// plays; it animates nothing.
namespace Godot;

public partial class AnimationMixer : Node { }

public partial class AnimationPlayer : AnimationMixer
{
    public StringName CurrentAnimation { get; private set; } = "";
    public void Play(StringName? name = null, double customBlend = -1, float customSpeed = 1f, bool fromEnd = false) => CurrentAnimation = name ?? CurrentAnimation;
    public void Stop(bool keepState = false) => CurrentAnimation = "";
}
