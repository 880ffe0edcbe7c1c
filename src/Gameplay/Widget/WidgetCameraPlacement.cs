/*
 * Immutable value pairing a widget camera position with near and far distances.
 */
using Godot;

namespace MisaDex.Gameplay.Widget;

internal readonly record struct WidgetCameraPlacement(Vector3 Position, float Near, float Far);
