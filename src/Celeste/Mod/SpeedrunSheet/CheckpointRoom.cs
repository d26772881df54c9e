namespace Celeste.Mod.SpeedrunSheet;

/// <summary>A checkpoint and the room its segments are played in.</summary>
internal readonly record struct CheckpointRoom(string Name, string Room);
