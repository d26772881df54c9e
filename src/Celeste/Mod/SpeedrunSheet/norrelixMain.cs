/*
 * Defines immutable records for a save point, a per-frame before/after game reading and a segment
 * decision event, then turns each decision into one space-separated log line. TraceLine.Format
 * writes the fixed fields first, adds record details only when a record is present, and then adds
 * the room, from, entry and via keys only when they are non-null. InteropReport.Log runs at module
 * start with whether the TAS interop bound and the split interop's version. It checks Everest's
 * loaded modules by metadata name to tell an absent companion from one that is installed but
 * unbound.
 */
using Microsoft.Xna.Framework;
using Monocle;
using Celeste.Mod;
using MonoMod.Cil;
using Celeste;
using System.Collections.Concurrent;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.Json;
using Celeste.Pico8;

namespace Celeste.Mod.SpeedrunSheet;

// --- data records ---

/// <summary>A save point: when it was taken, where from, its spawn and whether it moved.</summary>
internal readonly record struct SavedValues(
    long Stamp,
    string From,
    float SpawnX,
    float SpawnY,
    bool Moved
);

/// <summary>
/// One frame's reading of the game: Before is the previous frame's, After the current
/// one's.
/// </summary>
internal readonly record struct FrameReading(
    long Before,
    string RoomBefore,
    PlayerSide PlayerBefore,
    bool StoppedBefore,
    bool CompletedBefore,
    SavedValues SavedBefore,
    bool TasBefore,
    long After,
    string Room,
    string Scope,
    PlayerSide Player,
    bool Stopped,
    bool Completed,
    bool InCredits,
    (int X, int Y) Area,
    EndState End,
    SavedValues SavedAfter,
    bool TasAfter
);

/// <summary>
/// One evaluation decision. Fields not meaningful for a given Kind are null.
/// </summary>
internal readonly record struct TraceEvent(
    TraceKind Kind,
    SegmentRule Rule,
    TraceReason Reason,
    long? Reading,
    SegmentRecord? Record = null,
    string Room = null,
    string From = null,
    string Entry = null
);

/// <summary>
/// Formats a TraceEvent as one trace line.
/// </summary>
internal static class TraceLine
{
    /// <summary>
    /// One decision: the kind, the rule that made it, why, and when; the record's ticks,
    /// note and return-to-map flag when it has one; then each named field that is set.
    /// </summary>
    public static string Format(TraceEvent e, string via)
    {
        // The at key is always written, as "-" when Reading is null. The invariant culture keeps
        // numbers free of locale separators. Kind and Reason go through their ToString. For
        // example, rule scope "a", name "b" and Reading 120 give: trace K "a/b" reason=R at=120.
        StringBuilder line = new StringBuilder("trace ")
            .Append(e.Kind)
            .Append(" \"")
            .Append(e.Rule.Scope)
            .Append('/')
            .Append(e.Rule.Name)
            .Append('"')
            .Append(" reason=")
            .Append(e.Reason)
            .Append(" at=")
            .Append(e.Reading is { } t ? t.ToString(CultureInfo.InvariantCulture) : "-");
        // Ticks, note and rtm appear together or not at all, so a line with ticks= always came
        // from an event that carried a record.
        if (e.Record is { } record)
        {
            line.Append(" ticks=")
                .Append(record.Ticks.ToString(CultureInfo.InvariantCulture))
                .Append(" note=")
                .Append(record.Note)
                .Append(" rtm=")
                .Append(record.ReturnToMap);
        }
        // Keys always follow the order room, from, entry, via, so lines keep the same layout
        // whichever of them are set.
        Field(line, "room", e.Room);
        Field(line, "from", e.From);
        Field(line, "entry", e.Entry);
        Field(line, "via", via);
        return line.ToString();
    }

    /// <summary>Names a nullable field only when it is meaningful, so a line for an
    /// event that has none does not print a key to describe a value that does not exist.</summary>
    private static void Field(StringBuilder line, string key, string value)
    {
        // Only null is skipped, so an empty string still prints a bare "key=".
        if (value != null)
        {
            line.Append(' ').Append(key).Append('=').Append(value);
        }
    }
}

// --- report ---

/// <summary>
/// Logs, as the module starts, whether the evaluation's interop with its companion mods
/// is bound.
/// </summary>
internal static class InteropReport
{
    private const string LogTag = "norrelix";

    /// <summary><paramref name="splitVersion"/> is the bound SomeSplitButtons interop's
    /// version, or null when the split mod is absent or does not expose it.</summary>
    public static void Log(bool tasBound, int? splitVersion)
    {
        // The install check runs before the branch but only matters when binding failed. A bound
        // interop is reported as bound whatever the check says.
        bool cttasInstalled = IsInstalled("CelesteTAS");
        if (tasBound)
        {
            Logger.Log(LogLevel.Info, LogTag, "CelesteTAS interop bound");
        }
        else if (cttasInstalled)
        {
            // This is the only Warn in the report, because without the binding TAS-played rows are
            // recorded as if a player made them.
            Logger.Log(LogLevel.Warn, LogTag,
                "CelesteTAS is installed but its interop did not bind: a TAS cannot be told from a player, "
                + "so rows a TAS plays are recorded");
        }
        else
        {
            Logger.Log(LogLevel.Info, LogTag, "CelesteTAS is not installed");
        }

        // The version is logged only when it is non-null. Otherwise the install lookup separates
        // an installed mod without a version from an absent one.
        if (splitVersion is { } version)
        {
            LogLevel info = LogLevel.Info;
            Logger.Log(
                info,
                LogTag,
                $"SomeSplitButtons interop bound, version {version}"
            );
        }
        else if (IsInstalled("SomeSplitButtons"))
        {
            Logger.Log(LogLevel.Info, LogTag,
                "SomeSplitButtons is installed without an interop version: a split's reload is a new attempt");
        }
        else
        {
            Logger.Log(LogLevel.Info, LogTag, "SomeSplitButtons is not installed");
        }
    }

    /// <summary>
    /// Matches with == on the metadata name, so the comparison is exact and case-sensitive. A
    /// module whose Metadata is null never matches.
    /// </summary>
    private static bool IsInstalled(string name) => Everest.Modules.Any(module => module.Metadata?.Name == name);
}
