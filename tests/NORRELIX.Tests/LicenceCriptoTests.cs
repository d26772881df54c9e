using System;
using System.IO;
using NORRELIX;
using Xunit;

namespace NORRELIX.Tests
{
    public class LicenceCriptoTests
    {
        [Fact]
        public void CheckLicense_refuses_missing_incomplete_and_wrongly_signed_files()
        {
            string dir = Directory.CreateTempSubdirectory().FullName;
            Assert.False(ENG_License.CheckLicense(Path.Combine(dir, "none.tmp")));

            string noFields = Path.Combine(dir, "nofields.tmp");
            File.WriteAllText(noFields, "<Data><User>u</User></Data><Signature>AAAA</Signature>");
            Assert.False(ENG_License.CheckLicense(noFields));

            // As MainWindow.CheckReg checks it: a licence made out to this machine, with FTP data, but not signed by the key.
            DAT_Global.RegData = new DAT_Registration();
            DAT_Global.RegData.Init();
            DAT_Global.RegData.SystemID = "ABCD-EFGH-IJKL-MNOP";
            string forged = Path.Combine(dir, "forged.tmp");
            File.WriteAllText(forged, "<Data><MachineID>ABCD-EFGH-IJKL-MNOP</MachineID><User>u</User><Expires>2999-01-01</Expires><FtpData>AAAA</FtpData></Data>"
                + "<Signature>" + Convert.ToBase64String(new byte[132]) + "</Signature>");
            DAT_Global.RegData.Registered = ENG_License.CheckLicense(forged);

            // Unregistered, with no expiry date (so no workbook) and no FTP host (so no upload).
            Assert.Equal((false, "-", new DateTime(0), "-"), (DAT_Global.RegData.Registered, DAT_Global.RegData.User, DAT_Global.RegData.WebExpDate, DAT_Global.RegData.FtpHost));
        }
    }
}
