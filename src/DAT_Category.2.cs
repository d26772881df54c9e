/*
 * Holds one race category with its ranking points and scrap count, and loads or saves a whole list
 * of them as XML. Load reads the file directly with XmlSerializer, while Save writes through
 * ENG_Serialization.SaveXML and reports the outcome as a bool instead of throwing.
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

        #region Methods

        /// <summary>
        /// The defaults mark an entry not yet stored, with ID -1 and Category "-". RankPoints is
        /// kept as one underscore-joined string.
        /// </summary>
        public DAT_Category()
        {
            ID = -1;
            Category = "-";
            RankPoints = "0_0_0";
            RacesToScrap = 1;
        }

        public DAT_Category(DAT_Category other)
        {
            ID = other.ID;
            Category = other.Category;
            RankPoints = other.RankPoints;
            RacesToScrap = other.RacesToScrap;
        }

        /// <summary>
        /// Copies the same fields as the copy constructor but overwrites this instance, so existing
        /// references to it see the new values.
        /// </summary>
        public void CopyCat(DAT_Category other)
        {
            ID = other.ID;
            Category = other.Category;
            RankPoints = other.RankPoints;
            RacesToScrap = other.RacesToScrap;
        }

        /// <summary>
        /// A missing file gives an empty list rather than null, but a malformed file still throws
        /// from Deserialize.
        /// </summary>
        public static List<DAT_Category> Load(string filePath)
        {
            if (!File.Exists(filePath))
            {
                return [];
            }

            var serializer = new XmlSerializer(typeof(List<DAT_Category>));
            using var stream = File.OpenRead(filePath);
            return (List<DAT_Category>)serializer.Deserialize(stream);
        }

        public static bool Save(string filePath, List<DAT_Category> db)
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

        #endregion
    }
}
