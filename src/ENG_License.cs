/*
 * Verifies an ECDSA-signed license file and checks that it is bound to this machine and has not
 * expired. It extracts the fields with regular expressions and rebuilds a canonical License string
 * in a fixed element order before verifying the signature. Only after every check passes does it
 * copy the user, the expiry and the optional decrypted FTP fields into DAT_Global.RegData. Any
 * exception leads to false.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.IO;
using System.Text.RegularExpressions;
using System.Globalization;

namespace NORRELIX
{
    public static class ENG_License
    {
        /// <summary>
        /// Base64 ECC public-key blob used to verify license signatures.
        /// </summary>
        private const string PublicKeyBase64 = "RUNTNUIAAAAAbQd9+Zm5WHzIsLGleOgbh3qaq/pxnODNVAFYWOZMhuOMpdECZS5Br8Dc9HewjWxftIDpPKF0A4KgC88cWrjePQEBti0ZKn9cs/w2yJQc6dpuBIheYKP9tYlyWJyXljnqHEW1ucN3jk3+LCgRqzeVd045LYz7XDb9cElyx2qBJxTrjbg=";

        public static bool CheckLicense(string customLicensePath = null)
        {
            try
            {
                // Path License
                // If none specified, the default path is used.
                string licensePath = customLicensePath ?? Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
                "NORRELIX", "License.tmp");

                if (!File.Exists(licensePath))
                    return false;

                string licenseFile = File.ReadAllText(licensePath);

                // Singleline lets the Data block span several lines, and the \s* trims the
                // whitespace around it. Signature has no such option, so it must sit on a single
                // line.
                var dataMatch = Regex.Match(licenseFile, @"<Data>\s*(.*?)\s*</Data>", RegexOptions.Singleline);
                var sigMatch = Regex.Match(licenseFile, @"<Signature>(.*?)</Signature>");

                if (!dataMatch.Success || !sigMatch.Success)
                    return false;

                string licenseData = dataMatch.Groups[1].Value;
                string signatureBase64 = sigMatch.Groups[1].Value;

                var machineMatch = Regex.Match(licenseData, @"<MachineID>(.*?)</MachineID>");
                var expMatch = Regex.Match(licenseData, @"<Expires>(.*?)</Expires>");
                if (!machineMatch.Success || !expMatch.Success) return false;
                string licMachineID = machineMatch.Groups[1].Value;
                string licExpires = expMatch.Groups[1].Value;

                var userMatch = Regex.Match(licenseData, @"<User>(.*?)</User>");
                if (!userMatch.Success) return false;

                string licUser = userMatch.Groups[1].Value;
                // FtpData is optional, and its presence changes the string that is verified.
                var ftpDataMatch = Regex.Match(licenseData, @"<FtpData>(.*?)</FtpData>");
                string ftpData = ftpDataMatch.Success ? ftpDataMatch.Groups[1].Value : null;

                string dataToVerify;

                // The signature covers this rebuilt text, not the raw file, so layout and
                // whitespace in the file do not matter, but the values must match exactly what was
                // signed.
                if (ftpData != null)
                {
                    dataToVerify = $"<License><MachineID>{licMachineID}</MachineID><User>{licUser}</User><Expires>{licExpires}</Expires><FtpData>{ftpData}</FtpData></License>";
                }
                else
                {
                    dataToVerify = $"<License><MachineID>{licMachineID}</MachineID><User>{licUser}</User><Expires>{licExpires}</Expires></License>";
                }

                byte[] dataBytes = Encoding.UTF8.GetBytes(dataToVerify);
                byte[] signatureBytes = Convert.FromBase64String(signatureBase64);

                byte[] publicKeyRaw = Convert.FromBase64String(PublicKeyBase64);
                using (CngKey cngKey = CngKey.Import(publicKeyRaw, CngKeyBlobFormat.EccPublicBlob))
                using (ECDsaCng ecdsa = new ECDsaCng(cngKey))
                {
                    ecdsa.HashAlgorithm = CngAlgorithm.Sha256;

                    if (!ecdsa.VerifyData(dataBytes, signatureBytes))
                        return false;
                }

                // Without a stored SystemID, the MD5-based GenerateUID is used. The comparison is
                // ordinal and case-sensitive.
                string localMachineID = DAT_Global.RegData?.SystemID ?? new ENG_Initialization().GenerateUID("SolutionRaceStrategy");
                if (localMachineID != licMachineID)
                    return false;

                // The parsed date is midnight at the start of the stated day, so the license stops
                // being valid as soon as that day begins. A malformed date fails the check.
                if (DateTime.TryParseExact(licExpires, "yyyy-MM-dd", null, DateTimeStyles.None, out DateTime expirationDate))
                {
                    if (DateTime.Now > expirationDate)
                        return false;
                }
                else
                    return false;

                // Aggiorna il modello con i dati della licenza
                if (DAT_Global.RegData != null)
                {
                    DAT_Global.RegData.User = licUser;
                    DAT_Global.RegData.WebExpDate = expirationDate;

                    // Estrai dati FTP se presenti
                    if (!string.IsNullOrEmpty(ftpData))
                    {
                        var cripto = new ENG_Cripto();
                        // The license's MachineID is passed to DecryptFtpData along with the
                        // encrypted FTP data.
                        string decryptedFtp = cripto.DecryptFtpData(ftpData, licMachineID);
                        if (!string.IsNullOrEmpty(decryptedFtp))
                        {
                            // Formato: host;user;pass;path
                            string[] parts = decryptedFtp.Split(';');
                            // Fields beyond the fourth are ignored, and with fewer than four the
                            // FTP fields are left as they were.
                            if (parts.Length >= 4)
                            {
                                DAT_Global.RegData.FtpHost = parts[0];
                                DAT_Global.RegData.FtpRealUser = parts[1];
                                DAT_Global.RegData.FtpRealPwd = parts[2];
                                DAT_Global.RegData.FtpPath = parts[3];
                            }
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                // Log is checked because this can run before the log is set up.
                if (DAT_Global.Log != null)
                    DAT_Global.Log.LogWrite("License check failed: " + ex.Message);

                return false;
            }
        }
    }
}
