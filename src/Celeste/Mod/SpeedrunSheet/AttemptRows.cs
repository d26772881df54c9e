/*
 * Holds the sheet's segment rows, numbered by a rising serial. Add drops rows marked old, then
 * adds one row per clock reading plus a chapter-run row; the other methods mark rows for dropping.
 */
namespace Celeste.Mod.SpeedrunSheet;

internal sealed class AttemptRows {
    private readonly List<(SegmentRecord Record, int Serial)> rows = [];
    /// <summary>
    /// Rows at or below this serial go on the next Add; serials start at 1.
    /// </summary>
    private int keptSerial;
    // Each row that goes in takes the next number from here.
    public int LatestSerial { get; private set; }

    public IReadOnlyList<(SegmentRecord Record, int Serial)> Rows => rows;

    public string LatestRoom { get; private set; }

    public void Clear() => rows.Clear();

    public void Add(List<SegmentRecord> records, string room, Func<SegmentRule, IReadOnlyCollection<string>> berriesOf) {
        LatestRoom = room;
        rows.RemoveAll(entry => entry.Serial <= keptSerial);
        // Records with equal ticks form one group, taken in ascending order: ticks 300, 300, 120
        // give two rows, with 120 first.
        foreach (IGrouping<long, SegmentRecord> group in records.Where(record => !record.Rule.ChapterRun)
            .GroupBy(record => record.Ticks).OrderBy(group => group.Key)) {
            AddMostSpecific(group.ToList(), false, berriesOf);
        }
        AddMostSpecific(records, true, berriesOf);
    }

    private void AddMostSpecific(List<SegmentRecord> records, bool chapterRun, Func<SegmentRule, IReadOnlyCollection<string>> berriesOf) {
        int choice = Specificity.MostSpecific(records.ConvertAll(record => record.Rule), chapterRun, berriesOf);
        if (choice >= 0) {
            rows.Add((records[choice], ++LatestSerial));
        }
    }

    public void Reentered(bool carried, int leftSerial, bool saveAndQuit, string room) {
        bool nested = rows.Exists(entry => entry.Serial > leftSerial && entry.Record.Rule.SpansLeaves);
        // Runs when not carried or when a later SpansLeaves row exists; in the latter case, rows
        // up to leftSerial stay until the next Add.
        if (!carried || nested) {
            if (!nested) {
                rows.RemoveAll(entry => entry.Serial <= leftSerial);
            }
            keptSerial = LatestSerial;
        }
        if (!saveAndQuit) {
            LatestRoom = room;
        }
    }

    public void KeepUntilNextRow() => keptSerial = LatestSerial;
}
