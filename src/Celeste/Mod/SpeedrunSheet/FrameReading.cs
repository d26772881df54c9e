/*
 * Classifies how a level load placed the player, and merges the loads between two frames by
 * keeping whichever ranks higher.
 */
namespace Celeste.Mod.SpeedrunSheet;

static class RoomLoads {
    public static RoomLoad Of(bool fromLoader, bool respawnIntro, bool reloading)
        => fromLoader ? RoomLoad.Loader
            : !respawnIntro ? RoomLoad.WalkIn
            : reloading ? RoomLoad.Respawn : RoomLoad.Teleport;

    /// <summary>
    /// On equal rank, gap is kept.
    /// </summary>
    public static RoomLoad Add(RoomLoad gap, RoomLoad kind) => kind <= gap ? gap : kind;
}

readonly record struct PlayerSide(bool Present, bool Control, bool Launching, bool Fall,
    bool Arriving, float X, float Y);
