/*
 * Describes a track setup and loads or saves a list of them as XML. Load also repairs each track's
 * Color_Lane so it holds exactly LaneNumber + 1 entries, the same count InitDefaultColors builds.
 * When anything changed, it copies the old file to a ".original" backup and rewrites the file
 * through Save. The copy constructor and CopyTrack duplicate both lists, so later edits to a copy
 * leave the source unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;

namespace NORRELIX
{
    public class DAT_Track
    {
        public string TrackName { get; set; }
        public int TrackID { get; set; }
        public int LaneNumber { get; set; }
        public List<string> Color_Lane { get; set; }
        public int Sectors { get; set; }
        public string Brand { get; set; }
        public int Length_Meters { get; set; }
        public string Material { get; set; }
        public List<int> LaneRotationSequence { get; set; }
        public int LinAltCust { get; set; }
        public bool FalseStart { get; set; }
        public bool StartBefore { get; set; }
        public bool StartAfter { get; set; }
        public bool FinishLane { get; set; }

        /// <summary>
        /// The defaults give a two-lane track with an empty Color_Lane, so call InitDefaultColors
        /// to size the colours to LaneNumber.
        /// </summary>
        public DAT_Track()
        {
            TrackName = "-";
            TrackID = -1;
            LaneNumber = 2;
            Color_Lane = [];
            Sectors = 100;
            Brand = "Pålit";
            Length_Meters = 10;
            Material = "-";
            LinAltCust = 0;
            FalseStart = false;
            StartBefore = true;
            StartAfter = false;
            FinishLane = false;
            LaneRotationSequence = [];
        }

        /// <summary>
        /// Replaces all colours with LaneNumber + 1 "White" entries, for example three for
        /// LaneNumber 2. It must run after LaneNumber is set.
        /// </summary>
        public void InitDefaultColors()
        {
            Color_Lane.Clear();
            for (int i = 0; i < LaneNumber + 1; i++)
            {
                Color_Lane.Add("White");
            }
        }

        public DAT_Track(DAT_Track other)
        {
            TrackID = other.TrackID;
            TrackName = other.TrackName;
            LaneNumber = other.LaneNumber;
            Color_Lane = other.Color_Lane?.ToList();
            Sectors = other.Sectors;
            Brand = other.Brand;
            Length_Meters = other.Length_Meters;
            Material = other.Material;
            LinAltCust = other.LinAltCust;
            FalseStart = other.FalseStart;
            StartBefore = other.StartBefore;
            StartAfter = other.StartAfter;
            FinishLane = other.FinishLane;
            LaneRotationSequence = other.LaneRotationSequence.ToList();
        }

        /// <summary>
        /// Overwrites this instance in place, making the same new-list copies as the copy
        /// constructor.
        /// </summary>
        public void CopyTrack(DAT_Track other)
        {
            TrackID = other.TrackID;
            TrackName = other.TrackName;
            LaneNumber = other.LaneNumber;
            Color_Lane = other.Color_Lane?.ToList();
            Sectors = other.Sectors;
            Brand = other.Brand;
            Length_Meters = other.Length_Meters;
            Material = other.Material;
            LinAltCust = other.LinAltCust;
            FalseStart = other.FalseStart;
            StartBefore = other.StartBefore;
            StartAfter = other.StartAfter;
            FinishLane = other.FinishLane;
            LaneRotationSequence = other.LaneRotationSequence.ToList();
        }
        public static List<DAT_Track> Load(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return [];
            }

            var serializer = new XmlSerializer(typeof(List<DAT_Track>));
            List<DAT_Track> db;

            using (var stream = File.OpenRead(filePath))
            {
                db = (List<DAT_Track>)serializer.Deserialize(stream);
            }

            // Set by any repair below. Only then is the file backed up and rewritten.
            bool dbmod = false;

            if (db != null)
            {
                foreach (var track in db)
                {
                    // 1. Ensure the Colors list is not null
                    if (track.Color_Lane == null)
                    {
                        track.Color_Lane = new List<string>();

                        dbmod = true;
                    }

                    // 2. Remove extra entries at the beginning (ignored head)
                    while (track.Color_Lane.Count > track.LaneNumber + 1 && track.Color_Lane[0] == "White")
                    {
                        // Worked case for LaneNumber 4, where five entries are wanted. A list of
                        // seven that starts "White", "White" loses both heads here. If it started
                        // with "Red", this loop would stop at once and step 4 would keep the first
                        // five instead.
                        track.Color_Lane.RemoveAt(0);

                        dbmod = true;
                    }

                    // 3. Add missing entries at the end
                    while (track.Color_Lane.Count < track.LaneNumber + 1)
                        {
                            // A list of three for LaneNumber 4 gets two "White" entries appended
                            // here, giving five.
                            track.Color_Lane.Add("White");

                            dbmod = true;
                        }

                    // 4. Remove entries above the required size
                    if (track.Color_Lane.Count > track.LaneNumber + 1)
                    {
                        // Only reached when the first entry is not "White", because step 2 already
                        // trimmed leading "White" entries down to the needed size.
                        track.Color_Lane = track.Color_Lane.Take(track.LaneNumber + 1).ToList();
                    
                        dbmod = true;
                    }
                }
            }

            // save file with color fixes
            if (dbmod)
            {
                try
                {
                    // The copy replaces any earlier ".original" file. If the copy throws, Save is
                    // skipped. If Save fails, it returns false and the result is ignored. Either
                    // way the repaired list is still returned in memory.
                    string backupPath = filePath + ".original";
                    File.Copy(filePath, backupPath, true);

                    Save(filePath, db);
                }
                catch (Exception) { }
            }

            // A null deserialization result becomes an empty list, matching the missing-file case.
            return db ?? new List<DAT_Track>();
        }

        /// <summary>
        /// Returns false instead of throwing when ENG_Serialization.SaveXML fails.
        /// </summary>
        public static bool Save(string filePath, List<DAT_Track> db)
        {
            var ser = new ENG_Serialization();

            try
            {
                ser.SaveXML(filePath, db);
                return true;
            }
            catch (Exception)
            {
            }

            return false;
        }
    }
}
