/*
 * Bundles a frame's outcome flags with its RoomLoad, compared by value.
 */
namespace Celeste.Mod.SpeedrunSheet;

internal readonly record struct FrameOutcome(bool Feeds, bool Restarted, bool Watched, bool Teleported, RoomLoad Load, bool TasFrame, bool Ending);
