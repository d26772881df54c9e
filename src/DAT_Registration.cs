/*
 * Holds licence registration state plus host, user, password and path settings for remote file
 * transfer, with Init restoring the defaults.
 */
using System; //DateTime

namespace NORRELIX
{
    public class DAT_Registration
    {
        public string User { get; set; }
        public string SystemID { get; set; }
        public DateTime WebExpDate { get; set; }
        public bool Registered { get; set; }

        // --- AGGIUNTA FTP ---
        public string FtpHost { get; set; }
        public string FtpRealUser { get; set; }
        public string FtpRealPwd { get; set; }
        // Il percorso remoto
        public string FtpPath { get; set; }

        /// <summary>
        /// Init clears SystemID, sets WebExpDate to DateTime(0) and Registered to false, and gives
        /// the text fields a value from Strings rather than leaving them empty.
        /// </summary>
        public void Init()
        {
            User = Strings.h();
            SystemID = string.Empty;
            WebExpDate = new DateTime(0);
            Registered = false;

            // Inizializzazione campi FTP
            FtpHost = Strings.h();
            FtpRealUser = Strings.h();
            FtpRealPwd = Strings.h();
            FtpPath = Strings.h();
        }
    }
}
