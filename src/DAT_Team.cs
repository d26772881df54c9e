/*
 * Plain data holder for a team, its drivers and its tags. Its two initializers fill every property
 * and differ only in TeamName and Group: InitStar sets them to "*" where Init leaves them empty.
 */
using System;
using System.Collections.Generic;

namespace NORRELIX
{
    public class DAT_Team
    {
        public int ID { get; set; }
        public int WebID { get; set; }
        public string TeamName { get; set; }
        public string Group { get; set; }
        public List<string> Tag {  get; set; }
        public List<DAT_Driver> Drivers { get; set; }
        public DateTime Creation_Data { get; set; }
        public int MinManches { get; set; }
        public int MaxManches { get; set; }

        /// <summary>
        /// Call one of the initializers after construction, or Tag and Drivers stay null.
        /// Creation_Data takes the current local time.
        /// </summary>
        public void Init()
        {
            ID = 0;
            WebID = 0;
            TeamName = string.Empty;
            Group = string.Empty;
            Tag = ["-"];
            Drivers = [];
            MinManches = 1;
            MaxManches = 1;
            Creation_Data = DateTime.Now;
        }

        public void InitStar()
        {
            ID = 0;
            WebID = 0;
            TeamName = "*";
            Group = "*";
            Tag = ["-"];
            Drivers = [];
            MinManches = 1;
            MaxManches = 1;
            Creation_Data = DateTime.Now;
        }
    }
}
