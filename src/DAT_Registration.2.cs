/*
 * Holds registration and FTP upload settings. Init puts "-" in the text fields, leaves SystemID
 * empty, clears Registered and sets WebExpDate to zero ticks, the earliest DateTime.
 */
using System;

namespace NORRELIX
{
    public class DAT_Registration
    {
        public string User { get; set; }
        public string SystemID { get; set; }
        public DateTime WebExpDate { get; set; }
        public bool Registered { get; set; }
        public string FtpHost { get; set; }
        public string FtpRealUser { get; set; }
        public string FtpRealPwd { get; set; }
        public string FtpPath { get; set; }

        public void Init()
        {
            User = "-";
            SystemID = string.Empty;
            WebExpDate = new DateTime(0);
            Registered = false;
            FtpHost = "-";
            FtpRealUser = "-";
            FtpRealPwd = "-";
            FtpPath = "-";
        }
    }
}
