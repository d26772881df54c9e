/*
 * The program's log and its race files. Init names the log file (LogFile.txt at start, the Save log
 * when a race is closed) and, unless told to append, empties it; LogWrite adds one timestamped
 * line from any thread, and Copy copies the log to another file. PrintDatetime prints a lap or race
 * time as hh:mm:ss:fff, and ConvertToMilliseconds reads that text back (an apostrophe or a quote
 * may stand for a colon, as the time boxes allow), giving null for text that is no time. The race
 * status is a DAT_Race made from DAT_Global and saved with ENG_Serialization under folder + name;
 * the qualifying list and the practice lane go below CurrentSetting.RootDirCategory, where the
 * screens that load them open their file dialogs. CreateExcel writes the results as an .xlsm
 * workbook, and PrintGrid and PrintRank print the grid and the results through the print dialog.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using DocumentFormat.OpenXml;
using DocumentFormat.OpenXml.Packaging;
using X = DocumentFormat.OpenXml.Spreadsheet;

namespace NORRELIX
{
    public class ENG_Logger
    {
        private readonly object LogLock = new object();
        private string LogPath = string.Empty;

        /// <summary>
        /// Sets the log file; with append false the file starts empty.
        /// </summary>
        public void Init(string path, bool append)
        {
            lock (LogLock)
            {
                LogPath = path;
                if (!append) File.WriteAllText(LogPath, string.Empty);
            }
        }

        /// <summary>
        /// Adds "yyyy-MM-dd HH:mm:ss.fff message" to the log. Returns false when the line could not
        /// be written (no Init yet, or the file cannot be reached).
        /// </summary>
        public bool LogWrite(object message)
        {
            try
            {
                lock (LogLock)
                {
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
                }
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies the current log file to path, overwriting it.
        /// </summary>
        public void Copy(string path)
        {
            lock (LogLock)
            {
                File.Copy(LogPath, path, true);
            }
        }

        /// <summary>
        /// Only the time of day is printed: 5432 ms from DateTime(0) gives "00:00:05:432".
        /// </summary>
        public string PrintDatetime(DateTime time)
        {
            return time.ToString(@"HH\:mm\:ss\:fff", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reads "hh:mm:ss:fff" back into milliseconds; null when the text is no such time.
        /// </summary>
        public int? ConvertToMilliseconds(string text)
        {
            if (TimeSpan.TryParseExact(text.Replace('\'', ':').Replace('"', ':'), @"hh\:mm\:ss\:fff", CultureInfo.InvariantCulture, out TimeSpan time))
                return (int)time.TotalMilliseconds;
            return null;
        }

        /// <summary>
        /// Saves the qualifying list at path below RootDirCategory, making its folder if missing.
        /// </summary>
        public void Save_Drv_List(string path, List<DAT_Driver_in_Race> drivers)
        {
            string file = Path.Combine(DAT_Global.CurrentSetting.RootDirCategory, path);
            Directory.CreateDirectory(Path.GetDirectoryName(file));
            new ENG_Serialization().SaveXML(file, drivers);
        }

        /// <summary>
        /// Saves the race as a DAT_Race (settings, counters and drivers from DAT_Global) in folder,
        /// which is made if missing (the RaceStatus backup folder is). With saveXML the same race is
        /// also written as xml_&lt;LogName&gt;.xml in folder, the file Pan_RaceFinal uploads.
        /// </summary>
        public void Save_Race_Status(string folder, string name, List<DAT_Driver_in_Race> drivers, bool saveXML)
        {
            DAT_Race race = new DAT_Race
            {
                RaceFolder = DAT_Global.FolderRace,
                ASDName = DAT_Global.CurrentSetting.ASD,
                RaceCat = DAT_Global.CurrentSetting.RaceCat,
                RaceTrack = DAT_Global.CurrentSetting.RaceTrack,
                SelectedQual = DAT_Global.LaneForQual,
                TheFastest = DAT_Global.TheFastest,
                UseFuelSImulation = DAT_Global.CurrentSetting.UseFuelSimulation,
                FuelLapWeight = DAT_Global.CurrentSetting.FuelLapWeight,
                FuelRefillPercent = DAT_Global.CurrentSetting.FuelRefillPercent,
                RaceLapAve_ms = DAT_Global.RaceLapAve_ms,
                RaceDay = DAT_Global.RaceDay,
                CurrentHeat = DAT_Global.CurrentSession,
                CurrentManche = DAT_Global.currManche,
                Driver_Data = drivers,
                RaceFileName = DAT_Global.LogName,
                IsEndurance = DAT_Global.CurrentSetting.IsEndurance,
                mancheLogTime = DAT_Global.raceduration,
                CurrentStatus = DAT_Global.stato
            };
            Directory.CreateDirectory(folder);
            new ENG_Serialization().SaveXML(Path.Combine(folder, name), race);
            if (saveXML) new ENG_Serialization().SaveXML(Path.Combine(folder, "xml_" + DAT_Global.LogName + ".xml"), race);
        }

        /// <summary>
        /// Saves the lane's practice turn as a DAT_Practice_Turn named after the lane's driver and
        /// the time, below RootDirCategory.
        /// </summary>
        public void Save_Pract_Lane(UC_V2_Pract lane)
        {
            DAT_Practice_Turn turn = new DAT_Practice_Turn
            {
                Lane = lane.LaneIndex,
                Best = lane.Best,
                AveBest = lane.AveBest,
                ProgrTime = lane.ProgrTime,
                Tag = lane.Tag,
                TLaps = new List<DateTime>(lane.TLaps),
                Name = lane.GetName(lane.LaneIndex + 1)
            };
            Directory.CreateDirectory(DAT_Global.CurrentSetting.RootDirCategory);
            // A lane with no driver is named from the dictionary label, a separator and its number;
            // characters a file name can't hold become '_'.
            string file = string.Join("_", turn.Name.Split(Path.GetInvalidFileNameChars()));
            new ENG_Serialization().SaveXML(Path.Combine(DAT_Global.CurrentSetting.RootDirCategory, file + "_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".XMLP"), turn);
        }

        /// <summary>
        /// Writes the results (RankRows with the lane details) as the one sheet of a macro-enabled
        /// workbook: a header row, then one row per driver.
        /// </summary>
        public void CreateExcel(string path, List<DAT_Driver_in_Race> drivers)
        {
            using (SpreadsheetDocument doc = SpreadsheetDocument.Create(path, SpreadsheetDocumentType.MacroEnabledWorkbook))
            {
                WorkbookPart book = doc.AddWorkbookPart();
                book.Workbook = new X.Workbook();
                WorksheetPart sheet = book.AddNewPart<WorksheetPart>();
                X.SheetData data = new X.SheetData();
                sheet.Worksheet = new X.Worksheet(data);
                book.Workbook.AppendChild(new X.Sheets(new X.Sheet { Id = book.GetIdOfPart(sheet), SheetId = 1, Name = "Results" }));
                foreach (string[] cells in RankRows(drivers, true))
                    data.AppendChild(new X.Row(cells.Select(c => new X.Cell { DataType = X.CellValues.String, CellValue = new X.CellValue(c) })));
            }
        }

        /// <summary>
        /// Prints the qualifying grid in the given order: position, driver, car, qualifying time,
        /// heat and lane (lanes shown from 1).
        /// </summary>
        public void PrintGrid(List<DAT_Driver_in_Race> drivers, string title)
        {
            List<string[]> rows = new List<string[]> { new[] { DAT_Global.dict["STRING_position"].ToString(), DAT_Global.dict["STRING_Driver"].ToString(), "Car", "Time", DAT_Global.dict["STRING_heat"].ToString(), DAT_Global.dict["Corsia"].ToString() } };
            for (int i = 0; i < drivers.Count; i++)
                rows.Add(new[] { (i + 1).ToString(), drivers[i].Family + " " + drivers[i].Name, drivers[i].Car, PrintDatetime(new DateTime(0).AddMilliseconds(drivers[i].Tqual)), drivers[i].Starting_Session.ToString(), (drivers[i].Starting_Lane + 1).ToString() });
            Print(title, new[] { title }, rows);
        }

        /// <summary>
        /// Prints the results under the title and the race name; details adds each lane's best lap.
        /// </summary>
        public void PrintRank(List<DAT_Driver_in_Race> drivers, string name, string title, bool details)
        {
            Print(name, new[] { title, name }, RankRows(drivers, details));
        }

        /// <summary>
        /// One header row, then one row per driver in list order: position, driver, car, laps, total
        /// time, best lap and points (FinalRankPoints + ExtraPoints), then with details each lane's
        /// best lap.
        /// </summary>
        private List<string[]> RankRows(List<DAT_Driver_in_Race> drivers, bool details)
        {
            int lanes = details ? DAT_Global.CurrentSetting.RaceTrack.LaneNumber : 0;
            List<string[]> rows = new List<string[]> { new[] { DAT_Global.dict["STRING_position"].ToString(), DAT_Global.dict["STRING_Driver"].ToString(), "Car", DAT_Global.dict["STRING_Laps"].ToString(), "Time", "Best", "Points" }.Concat(Enumerable.Range(1, lanes).Select(l => DAT_Global.dict["Corsia"].ToString() + l)).ToArray() };
            for (int i = 0; i < drivers.Count; i++)
            {
                DAT_Driver_in_Race d = drivers[i];
                rows.Add(new[] { (i + 1).ToString(), d.Family + " " + d.Name, d.Car, d.RealTotalLaps.ToString(), PrintDatetime(d.progrTime.LastOrDefault()), PrintDatetime(d.Best_Laps.DefaultIfEmpty().Min()), (d.FinalRankPoints + d.ExtraPoints).ToString() }
                    .Concat(Enumerable.Range(0, lanes).Select(l => l < d.Best_Laps.Count ? PrintDatetime(d.Best_Laps[l]) : string.Empty)).ToArray());
            }
            return rows;
        }

        /// <summary>
        /// Asks for a printer and prints the heading lines and a table of the rows on it; nothing is
        /// printed when the dialog is cancelled.
        /// </summary>
        private void Print(string description, string[] heading, List<string[]> rows)
        {
            PrintDialog dialog = new PrintDialog();
            if (dialog.ShowDialog() != true) return;

            FlowDocument doc = new FlowDocument { PagePadding = new Thickness(50), ColumnWidth = dialog.PrintableAreaWidth, FontSize = 12 };
            foreach (string line in heading)
                doc.Blocks.Add(new Paragraph(new Bold(new Run(line))) { FontSize = 16 });
            TableRowGroup group = new TableRowGroup();
            foreach (string[] cells in rows)
            {
                TableRow row = new TableRow();
                foreach (string cell in cells) row.Cells.Add(new TableCell(new Paragraph(new Run(cell))));
                group.Rows.Add(row);
            }
            Table table = new Table();
            table.RowGroups.Add(group);
            doc.Blocks.Add(table);
            dialog.PrintDocument(((IDocumentPaginatorSource)doc).DocumentPaginator, description);
        }
    }
}
