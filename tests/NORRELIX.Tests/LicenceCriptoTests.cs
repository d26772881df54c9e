using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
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

            string forged = Path.Combine(dir, "forged.tmp");
            File.WriteAllText(forged, "<Data><MachineID>ABCD-EFGH-IJKL-MNOP</MachineID><User>u</User><Expires>2999-01-01</Expires></Data>"
                + "<Signature>" + Convert.ToBase64String(new byte[132]) + "</Signature>");
            Assert.False(ENG_License.CheckLicense(forged));
        }

        [Fact]
        public void Encrypted_data_file_text_decrypts_as_LoadXML_calls_it()
        {
            var cripto = new ENG_Cripto();
            byte[] key = cripto.AesKeyFromString(it.rr.bp());
            using Aes aes = Aes.Create();
            aes.Key = key;
            string base64 = Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes("<DAT_Setting/>"), cripto.secretkey));

            Assert.Equal("<DAT_Setting/>", cripto.DecryptStringFromBytes_Aes(cripto.KeyFromBase64(base64), key, cripto.secretkey));
        }

        [Fact]
        public void Ftp_data_decrypts_with_the_licence_machine_id_into_four_fields()
        {
            var cripto = new ENG_Cripto();
            using Aes aes = Aes.Create();
            aes.Key = cripto.AesKeyFromString("ABCD-EFGH-IJKL-MNOP");
            byte[] iv = new byte[16];
            byte[] cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes("ftp.host;user;pass;/path"), iv);
            string data = Convert.ToBase64String([.. iv, .. cipher]);

            Assert.Equal(["ftp.host", "user", "pass", "/path"], cripto.DecryptFtpData(data, "ABCD-EFGH-IJKL-MNOP").Split(';'));
            Assert.ThrowsAny<CryptographicException>(() => cripto.DecryptFtpData(data, "OTHER-MACHINE"));
        }

        [Fact]
        public void ComputeHash_matches_the_same_password_only()
        {
            var cripto = new ENG_Cripto();
            Assert.Equal(cripto.ComputeHash("secret"), new ENG_Cripto().ComputeHash("secret"));
            Assert.NotEqual(cripto.ComputeHash("secret"), cripto.ComputeHash("Secret"));
        }
    }
}
