/*
 * Holds one driver's contact details, team, tags, creation time and web ID, with two ways to reset
 * every field. A newly constructed driver has null strings and a null Tag list until Init or
 * InitStar runs.
 */
using System;
using System.Collections.Generic;

namespace NORRELIX
{
    public class DAT_Driver
    {
        #region Properties
        public int ID { get; set; }

        public string First_Name { get; set; }

        public string Family_Name { get; set; }

        public string Nickname { get; set; }

        public string Address { get; set; }

        public string City { get; set; }

        public string Zip { get; set; }

        public string Phone { get; set; }


        public string Email { get; set; }


        public string Team { get; set; }

        public List<string> Tag { get; set; }

        public DateTime Creation_Data { get; set; }

        public int WebID { get; set; }
        #endregion

        /// <summary>
        /// Sets every text field to empty and both IDs to 0. Gives the driver the single tag
        /// "Open", the same as the default category name, and stamps the current local time.
        /// </summary>
        public void Init()
        {
            ID = 0;
            WebID = 0;
            First_Name = string.Empty;
            Family_Name = string.Empty;
            Nickname = string.Empty;
            Address = string.Empty;
            City = string.Empty;
            Zip = string.Empty;
            Phone = string.Empty;
            Email = string.Empty;
            Team = string.Empty;
            Tag = new List<string> { "Open" };
            Creation_Data = DateTime.Now;
        }

        /// <summary>
        /// Same as Init, except every text field becomes "---" instead of empty.
        /// </summary>
        public void InitStar()
        {
            ID = 0;
            WebID = 0;
            First_Name = "---";
            Family_Name = "---";
            Nickname = "---";
            Address = "---";
            City = "---";
            Zip = "---";
            Phone = "---";
            Email = "---";
            Team = "---";
            Tag = new List<string> { "Open"};
            Creation_Data = DateTime.Now;
        }

     
    }
}
