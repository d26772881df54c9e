/*
 * Keeps one tracker's memory from frame to frame and turns each game update into calls on a
 * RunTracker and rows in AttemptRows. BeforeUpdate must run before the update: it compares the
 * stamp restored with the state against Stamp to detect a savestate load, and it latches a pending
 * save. After the update, Frame calls Decide, which picks one cause for the frame: a load inside
 * the frame, a savestate, a level loader, a teleport, resumed feeding, a clock reset or an
 * ordinary frame. FeedEdges then compares the reading with the Last fields, and the returned
 * SavedValues carry the next stamp. Event hooks act only when Accepts shows the frame continues
 * the last fed one, and Emit is the single exit for records.
 */
using System;
using System.Collections.Generic;

namespace Celeste.Mod.SpeedrunSheet;

/// <summary>One building's share of a frame's feeding: the gap since its last loss tells it
/// what returning means.</summary>
internal sealed class FrameFeed {
    /// <summary>
    /// Must be called before any frame or hook is fed, because Frame, Decide and the hooks use
    /// tracker without a null check.
    /// </summary>
    public void StartTracker(IReadOnlyList<SegmentRule> rules, Action<TraceEvent> trace) {
        this.trace = trace; tracker = new RunTracker(rules, null) { Trace = trace };
    }
    RunTracker tracker;
    Action<TraceEvent> trace;
    public RunTracker Tracker => tracker;
    public string Via;
    /// <summary>
    /// Bumped once per fed frame and handed out in SavedValues. A restored stamp that no longer
    /// matches it means the state came from a savestate.
    /// </summary>
    public long Stamp;
    public bool FedLastFrame;
    public RoomLoad RoomLoad;
    public bool LoaderIntroRespawn;
    public bool Reloading;
    public bool StateSaved;
    public bool ChapterRestarted;
    public long RestartedTime;
    public (int, int) RestartedArea;
    public PendingLeave Leave;
    public bool AfterEnding;
    public bool InUpdate;
    public long FrameStart;
    public string LastRoom;
    public bool LastLaunching;
    public bool LastFall;
    public bool LastStopped;
    public bool LastCompleted;
    bool loaded;
    bool saved;
    /// <summary>
    /// loaded is true when the stamp restored with the state differs from Stamp. saved holds only
    /// when a save was flagged and no load followed it, so a load in the same gap wins. Clearing
    /// RoomLoad on a load discards room loads noted before the restore.
    /// </summary>
    public void BeforeUpdate(long savedStamp, long before) {
        loaded = savedStamp != Stamp;
        if (loaded) RoomLoad = RoomLoad.None;
        saved = StateSaved && !loaded; StateSaved = false;
        // While InUpdate holds, Collected stamps a pickup with FrameStart rather than game.Time.
        // Decide clears it.
        FrameStart = before; InUpdate = true;
    }

    /// <summary>One fed frame, end to end: decide it against the building's memory, then
    /// wire it into the attempt accounting and advance that memory.</summary>
    public SavedValues Frame(in FrameReading r, IFrameGame game) {
        // Ending frames still pass through Decide but skip FeedEdges, so no edges are fed once the
        // chapter has ended.
        var outcome = Decide(in r, game);
        var player = r.Player;
        if (outcome.Feeds && !outcome.Ending) FeedEdges(in r, game, outcome.Load);
        // On a restart this is whether control is back. Otherwise it is true only on a watched
        // frame where control returns or a launch ends.
        var render = outcome.Restarted
            ? player.Control
            : outcome.Watched && (!LastControl && player.Control || LastLaunching && !player.Launching);
        // The player counts as freshly placed after a respawn, teleport or loader load, after a
        // detected teleport, or when feeding has just resumed.
        var present = outcome.Load is RoomLoad.Respawn
            or RoomLoad.Teleport or RoomLoad.Loader || outcome.Teleported || !FedLastFrame;
        var render_x = player.Present ? (player.X, player.Y) : ((float, float)?)null;
        // The restart's own frame is already control back, and the only one where the left
        // behind reading still placed the player — the frame is known now, so the delay it
        // saved belongs to the values that frame carries, never to the ones the slot filled.
        var delay_x = outcome.Restarted && player.Control && r.PlayerBefore.Present
            ? (r.PlayerBefore.X, r.PlayerBefore.Y) : render_x;
        // The values are chained: start from the spawn left after the update, apply this frame's
        // placement with delay_x, then a second After with both flags false moves on to render_x.
        // The result is what the next frame inherits.
        var restarted = new Stillness(r.SavedAfter.SpawnX, r.SavedAfter.SpawnY, r.SavedAfter.Moved)
            .After(present, render, delay_x);
        var delay = restarted.After(present: false, render: false, render_x);
        if (outcome.TasFrame) { Via = "Tas"; tracker.TasPlayed(); }
        // The frame's own room is used unless the frame is watched, not restarted and the player
        // is falling; in that case the From saved earlier is carried forward.
        var from = outcome.Restarted || !outcome.Watched || !player.Fall ? r.Room : r.SavedAfter.From;
        LastRoom = r.Room; LastLaunching = player.Launching;
        LastFall = player.Fall; LastControl = player.Control; LastStopped = r.Stopped;
        LastCompleted = r.Completed; AfterEnding = outcome.Ending;
        ChapterRestarted = false; FedLastFrame = true;
        // Pre-increment makes the returned stamp equal the new Stamp, so the next BeforeUpdate
        // sees a match unless a savestate restores an older one.
        return new SavedValues(++Stamp, from, delay.X, delay.Y, delay.Moved);
    }

    /// <summary>What one frame comes to at one building, decided from its own values — it
    /// decides nothing from a route or a segment.</summary>
    internal FrameOutcome Decide(in FrameReading r, IFrameGame game) {
        InUpdate = false;
        var tas = r.TasBefore || r.TasAfter;
        if (tas) { Via = "Tas"; tracker.TasPlayed(); }
        var player = r.Player;
        // An ending is either the credits, or area index 8 after a frame that was already marked
        // as ending.
        var ending = r.InCredits || (AfterEnding && r.Area.Item1 == 8);
        tracker.Rooms = game.Rooms;
        // RoomLoad is consumed here, so each noted load is decided once.
        var load = RoomLoad; RoomLoad = RoomLoad.None;
        // A teleport requires a matching stamp, and then either a noted teleport load or a room
        // change since the last fed frame with a load ranked below WalkIn. For example, load None
        // with the room going from "a" to "b" counts as a teleport.
        var teleport = r.SavedAfter.Stamp == Stamp
            && (load == RoomLoad.Teleport || (FedLastFrame && r.Room != LastRoom && load < RoomLoad.WalkIn));
        var restarted = false;
        var reset = false;
        var watched = true;
        // A stamp mismatch without a load seen before the update means the state changed inside
        // the frame. Progress is dropped and the frame is not watched.
        if (!loaded && r.SavedAfter.Stamp != Stamp) {
            Via = "LoadInFrame";
            tracker.Drop(); Rows.Clear(); Leave = null;
            watched = false;
        } else if (loaded || saved) {
            Via = loaded ? "SavestateLoad" : "SavestateMade";
            // The restart uses the readings from before the update. If the player had moved off
            // the saved spawn, atSpawn answers false for every input.
            if (r.PlayerBefore.Control)
                tracker.Restart(r.Scope, r.RoomBefore, r.Before,
                    control: true, r.PlayerBefore.Launching,
                    atSpawn: r.SavedBefore.Moved
                        ? static _ => false
                        : game.AtLoadedSpawn(r.SavedBefore.SpawnX, r.SavedBefore.SpawnY),
                    softSpawn: true, resumable: false);
            else tracker.RestartAtAppearance(r.Scope, r.RoomBefore);
            Rows.Clear(); Leave = null;
            // The Last fields are reset to the pre-update state so that the next comparison runs
            // against the restored state.
            LastRoom = r.RoomBefore;
            LastLaunching = r.PlayerBefore.Launching;
            LastFall = r.PlayerBefore.Fall; LastControl = r.PlayerBefore.Control;
            LastStopped = r.StoppedBefore;
            LastCompleted = r.CompletedBefore;
            // Without a scope, restarted stays false.
            restarted = r.Scope is not null;
        } else if (load == RoomLoad.Loader && ending) {
            // A load into the ending restarts nothing.
        } else if (load == RoomLoad.Loader) {
            var respawn = game.AtRespawnPoint();
            // fresh is false when the loader placed the player through a respawn intro.
            var fresh = !LoaderIntroRespawn;
            var left = Leave; Leave = null;
            // A pending leave that matches this load is repaired into a reentry and keeps its
            // rows. Any other loader load clears them.
            var repair = left is not null && IsReentry(left, in r, game);
            if (!repair) Rows.Clear();
            // A chapter restart flagged by Restarted counts only for the area that is now loaded.
            if (ChapterRestarted && RestartedArea.Equals(r.Area)) {
                Via = "RestartChapter";
                Emit(game, tracker.ChapterRestarted(RestartedTime, r.End));
            }
            if (repair) {
                Via = "Reentry";
                var repaired = tracker.Reentered(left.Kind, r.Scope, r.Room, r.Before,
                    player.Control, player.Launching, respawn, fresh);
                Rows.Reentered(repaired, left.Serial,
                    left.Kind == LeaveKind.SaveAndQuit, r.Room);
            } else { Via = "LevelLoad";
                tracker.Restart(r.Scope, r.Room, r.Before, player.Control, player.Launching,
                    respawn, softSpawn: false, fresh); }
            reset = true;
        } else if (teleport) {
            Via = "Teleport";
            tracker.Restart(r.Scope, r.Room, r.Before, player.Control, player.Launching,
                game.AtRespawnPoint(), softSpawn: false, resumable: false);
            Rows.Clear(); Leave = null;
            reset = true;
        } else if (!FedLastFrame) {
            // This is the first fed frame after feeding was off, so there is no earlier frame to
            // compare against.
            Via = "FeedingResumed";
            tracker.Drop(); Rows.Clear();
            watched = false;
        } else if (r.After < r.Before) {
            var respawn = game.AtRespawnPoint();
            // When the clock went backward on a respawn in the same room, ClockZeroed decides
            // whether the rows survive. Any other backward clock restarts from r.After.
            var current_load = load == RoomLoad.Respawn && r.Room == LastRoom;
            Via = current_load ? "FirstRoomDeath" : "ClockReset";
            var repair = current_load
                && tracker.ClockZeroed(r.Scope, r.Room, r.Before, r.After,
                    player.Control, player.Launching, respawn);
            if (!current_load) tracker.Restart(r.Scope, r.Room, r.After,
                player.Control, player.Launching, respawn, softSpawn: false, resumable: false);
            if (!repair) Rows.Clear();
            Leave = null;
            reset = true;
        } else restarted = false;
        return new FrameOutcome(restarted, reset, watched, teleport, load, tas, ending);
    }

    /// <summary>The reads remembered across frames this building was in the fanout for —
    /// lost to a save-reload cold load and kept when another building spent a load frame.</summary>
    void FeedEdges(in FrameReading r, IFrameGame game, RoomLoad load) {
        var player = r.Player;
        // Each check fires only on the frame its value flips relative to the Last fields. A
        // chapter end outranks a timer stop in the same frame.
        if (player.Fall && !LastFall) { Via = "ReflectionFall"; tracker.Disqualify(); }
        if (r.Completed && !LastCompleted) {
            Via = "ChapterEnd";
            FeedLeave(game, LeaveKind.ChapterEnd, r.After, r.End);
        } else if (r.Stopped && !LastStopped) {
            Via = "TimerStopped";
            Emit(game, tracker.ChapterTimeStopped(r.After, r.End));
        }
        if (r.Room != LastRoom && load == RoomLoad.WalkIn) {
            // The entry is on cue when the player has control, or is present and no longer
            // arriving.
            var on_cue = player.Control || (player.Present && !player.Arriving);
            Via = "WalkIn";
            // The walk-in starts from the From saved on the previous frame.
            Emit(game, tracker.RoomEntered(r.Scope, r.SavedBefore.From, r.Room, r.Before,
                on_cue, player.Launching, r.End));
        }
        if (LastLaunching && !player.Launching) {
            Via = "LaunchEnded";
            tracker.LaunchEnded(r.Scope, r.Room, r.After);
        }
        if (!LastControl && player.Control) {
            Via = "ControlReturned";
            tracker.ControlReturned(r.Room, r.After, game.AtPlayer());
        }
    }

    /// <summary>
    /// Clearing FedLastFrame sends the next fed frame into FeedingResumed and makes Accepts refuse
    /// hooks in the meantime.
    /// </summary>
    public void OffBeforeUpdate() { FedLastFrame = false; StateSaved = false; }

    public SavedValues OffAfterUpdate(SavedValues saved, string room, bool fall) {
        RoomLoad = RoomLoad.None; ChapterRestarted = false; Leave = null; AfterEnding = false;
        // Marks the values as moved and tracks the room the same way Frame does, keeping From
        // while falling.
        return saved with { Moved = true, From = fall ? saved.From : room };
    }

    static bool IsReentry(PendingLeave left, in FrameReading r, IFrameGame game)
        => left.Area.Equals(r.Area) && !left.NoLoadYet && left.Kind switch {
            LeaveKind.SaveAndQuit => r.Room == left.Room && r.Before == left.Reading,
            _ => game.AtCheckpointSpawnPastStartRoom(),
        };

    public readonly AttemptRows Rows = new();
    public bool FeedingIs(string reason) {
        // Returns true only when the reason changes, so a repeated reason is reported once.
        if (reason == notFed) return false;
        notFed = reason; return true;
    }
    string notFed;
    /// <summary>
    /// Starts true, so no control-returned edge fires until a frame without control has been seen.
    /// </summary>
    public bool LastControl = true;
    /// <summary>
    /// A hook counts only while feeding is on, the last frame was fed and no savestate has swapped
    /// the state since.
    /// </summary>
    bool Accepts(bool on, long savedStamp) => on && FedLastFrame && savedStamp == Stamp;

    public void LevelLoaded(bool fromLoader, bool respawnIntro) {
        if (fromLoader) LoaderIntroRespawn = respawnIntro;
        // Within one gap, the highest-ranked load wins.
        RoomLoad = RoomLoads.Add(RoomLoad, RoomLoads.Of(fromLoader, respawnIntro, Reloading));
    }

    public void Restarted(string intoRoom, long time, (int, int) area) {
        // Only restarts that carry no target room are marked as chapter restarts.
        if (intoRoom is not null) return;
        ChapterRestarted = true; RestartedTime = time; RestartedArea = area;
    }

    public void LevelExit(bool saveAndQuit, bool on, long savedStamp, IFrameGame game) {
        if (AfterEnding || !Accepts(on, savedStamp)) return;
        // A plain exit does not overwrite a pending chapter-end leave.
        if (!saveAndQuit && Leave is { Kind: LeaveKind.ChapterEnd }) return;
        Via = "LevelExit";
        FeedLeave(game, saveAndQuit ? LeaveKind.SaveAndQuit : LeaveKind.ReturnToMap);
    }

    public void SplitStage(string action, string stage, bool on, long savedStamp, IFrameGame game) {
        if (AfterEnding || !Accepts(on, savedStamp)) return;
        if (action == "SaveAndQuit" && stage == "Stayed") {
            Via = "SplitSaveAndQuitStayed";
            tracker.SplitStayed();
        }
        else if (action == "SaveAndQuit" && stage == "Loading") {
            Via = "SplitSaveAndQuitLoading";
            FeedLeave(game, LeaveKind.SaveAndQuit);
        } else if (action == "ReturnToMap" && stage == "Split" && Leave is null) {
            Via = "SplitReturnToMap";
            FeedLeave(game, LeaveKind.ReturnToMap, true);
        } else if (action == "ReturnToMap" && Leave is { NoLoadYet: true }) {
            if (stage == "Loading") Leave = Leave with { NoLoadYet = false };
            else if (stage == "Stayed") {
                Rows.KeepUntilNextRow();
                Leave = null; Via = "SplitReturnToMapStayed"; tracker.Drop();
            }
        }
    }

    public void Collected(Collectibles kind, bool on, long savedStamp, IFrameGame game) {
        if (!Accepts(on, savedStamp)) return;
        tracker.Rooms = game.Rooms;
        Via = kind switch {
            Collectibles.Heart => "Heart",
            Collectibles.Cassette => "Cassette",
            _ => "Gem",
        };
        // A pickup during the update is timed at the frame's start.
        var at = InUpdate ? FrameStart : game.Time;
        Emit(game, tracker.Collected(kind, at, game.End()));
    }

    public void BerryCollected(string berry, bool on, long savedStamp) {
        if (!Accepts(on, savedStamp)) return;
        tracker.BerryCollected(berry);
    }

    public void Forget() { Via = "SwitchMoved"; Leave = null; tracker.Drop(); }

    /// <summary>The chapter giving way to an overworld screen, or saving and quitting:
    /// every open segment abandoned and each one's answer computed against the world
    /// as it stands now.</summary>
    void FeedLeave(IFrameGame game, LeaveKind kind, bool noLoadYet = false) {
        tracker.Rooms = game.Rooms;
        FeedLeave(game, kind, game.Time, game.End(), noLoadYet);
    }

    public void FeedLeave(IFrameGame game, LeaveKind kind, long reading, EndState end, bool noLoadYet = false) {
        // The serial is captured before Emit adds this leave's own rows.
        var done = Rows.LatestSerial;
        Emit(game, tracker.Left(kind, reading, end));
        Leave = new PendingLeave(kind, game.Area, game.Room, reading, done, noLoadYet);
    }

    /// <summary>The one place records reach the attempt — while the TAS plays none count.</summary>
    public void Emit(IFrameGame game, List<SegmentRecord> records) {
        if (records.Count == 0) return;
        // While a TAS plays, the records are only traced and never stored or added to Rows.
        if (game.TasPlaying) {
            if (trace is not null)
                foreach (var skipped in records) trace(new TraceEvent(TraceKind.NotRecorded, skipped.Rule, TraceReason.TasPlayed, null, skipped, null, null, null));
            return;
        }
        // When the notes cannot be known, each record's save-and-quit and return-to-map notes are
        // overwritten with Unknown before recording.
        if (game.NotesUnknown)
            for (var i = 0; i < records.Count; i++)
                records[i] = records[i] with { Note = SaveAndQuitNote.Unknown, ReturnToMap = ReturnToMapNote.Unknown };
        game.Record(records);
        Rows.Add(records, game.Room, tracker.Rooms.BerriesOf);
    }

    public sealed record PendingLeave(LeaveKind Kind, (int, int) Area, string Room, long Reading,
        int Serial, bool NoLoadYet);
}
