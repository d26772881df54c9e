/*
 * Describes a race category: its ID, name, rank-points setting and number of races to scrap. It
 * also loads and saves lists of categories as XML. Load returns an empty list when the file is
 * missing. Save returns success as a bool instead of throwing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;

namespace NORRELIX
{
    public class DAT_Category
    {
        public int ID { get; set; }

        public string Category { get; set; }

        public string RankPoints { get; set; }

        public int RacesToScrap { get; set; }

        /// <summary>
        /// XmlSerializer builds each item through this constructor, so any element missing from the
        /// file keeps these defaults, such as ID -1 and RacesToScrap 1.
        /// </summary>
        public DAT_Category()
        {
            ID = -1;
            Category = "Open";
            // Zero points for every place, split on the '-' that Pan_RaceFinal.ReloadRank reads.
            RankPoints = "0-0-0";
            RacesToScrap = 1;
        }
        
        public DAT_Category(DAT_Category other)
        {
            this.ID = other.ID;
            this.Category = other.Category;
            this.RankPoints = other.RankPoints;
            this.RacesToScrap = other.RacesToScrap;
        }

        /// <summary>
        /// Copies the same four fields as the copy constructor, but into an existing object, so any
        /// code already holding this instance sees the new values.
        /// </summary>
        public void CopyCat(DAT_Category other)
        {
            this.ID = other.ID;
            this.Category = other.Category;
            this.RankPoints = other.RankPoints;
            this.RacesToScrap = other.RacesToScrap;
        }


        public static List<DAT_Category> Load(string filePath)
        {
            if (!File.Exists(filePath)) return new List<DAT_Category>();

            XmlSerializer serializer = new XmlSerializer(typeof(List<DAT_Category>));
            using (FileStream stream = File.OpenRead(filePath))
            {
                return (List<DAT_Category>)serializer.Deserialize(stream);
            }
        }

      

        /// <summary>
        /// Any exception from SaveXML becomes a false return, so callers must check the result.
        /// </summary>
        public static bool Save(string filePath, List<DAT_Category> db)
        {
            ENG_Serialization eng = new ENG_Serialization();
            try
            {
                eng.SaveXML<List<DAT_Category>>(filePath, db);
                return true;
            }
            catch(Exception)
            {
                return false;
            }
        }
    }
}
