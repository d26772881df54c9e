/*
 * Decides whether the license file is valid for this machine. It extracts the fields with regular
 * expressions, rebuilds the exact text that was signed and verifies an ECDSA SHA-256 signature
 * with an embedded public key. It then checks the device ID and the expiry. Only after all checks
 * pass does it copy the user, the expiry and any decrypted connection fields into
 * DAT_Global.RegData. Any exception is logged and yields false.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.IO;
using System.Windows;

namespace NORRELIX
{
    public static class ENG_License
    {
        private const string PublicKeyBase64 = "RUNTNUIAAAAAbQd9+Zm5WHzIsLGleOgbh3qaq/pxnODNVAFYWOZMhuOMpdECZS5Br8Dc9HewjWxftIDpPKF0A4KgC88cWrjePQEBti0ZKn9cs/w2yJQc6dpuBIheYKP9tYlyWJyXljnqHEW1ucN3jk3+LCgRqzeVd045LYz7XDb9cElyx2qBJxTrjbg=";

        public static bool CheckLicense(string customLicensePath = null)
        {
            try
            {
                // When no path is given, the file is looked up in a NORRELIX folder under the
                // user's Documents folder.
                string licensePath = customLicensePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "NORRELIX", Properties.Resources.LicFile);

                if (!File.Exists(licensePath)) return false;

                string content = File.ReadAllText(licensePath);

                // Lazy groups capture the first DATA and the first SIGN section. ID, EXP and USER
                // are searched only inside DATA.
                var mData = Regex.Match(content, @"<DATA>([\s\S]*?)</DATA>", RegexOptions.Singleline);
                var mSig = Regex.Match(content, @"<SIGN>([\s\S]*?)</SIGN>");

                if (!mData.Success || !mSig.Success) return false;

                string dataPayload = mData.Groups[1].Value;
                string signatureB64 = mSig.Groups[1].Value;

                var mId = Regex.Match(dataPayload, @"<ID>([\s\S]*?)</ID>");
                var mExp = Regex.Match(dataPayload, @"<EXP>([\s\S]*?)</EXP>");
                if (!mId.Success || !mExp.Success) return false;

                string wedId = mId.Groups[1].Value;
                string wedExp = mExp.Groups[1].Value;

                var mUser = Regex.Match(dataPayload, @"<USER>([\s\S]*?)</USER>");
                if (!mUser.Success) return false;

                string user = mUser.Groups[1].Value;

                // Optional encrypted FTP field
                var mFtpEncrypted = Regex.Match(dataPayload, @"<FTP_ENCRYPTED>([\s\S]*?)</FTP_ENCRYPTED>");
                string ftpEncrypted = mFtpEncrypted.Success ? mFtpEncrypted.Groups[1].Value : null;

                // Reconstruct the signed payload
                string reconstructed;
                // The signed text always uses the fixed order ID, USER, EXP and then the optional
                // FTP_ENCRYPTED, with no whitespace. Only the captured values are signed, not the
                // file's layout or tag order.
                if (ftpEncrypted != null)
                {
                    // 4-field format (with FTP_ENCRYPTED)
                    reconstructed = "<ID>" + wedId + "</ID>" +
                                    "<USER>" + user + "</USER>" +
                                    "<EXP>" + wedExp + "</EXP>" +
                                    "<FTP_ENCRYPTED>" + ftpEncrypted + "</FTP_ENCRYPTED>";
                }
                else
                {
                    // 3-field format (no encrypted FTP)
                    reconstructed = "<ID>" + wedId + "</ID>" +
                                    "<USER>" + user + "</USER>" +
                                    "<EXP>" + wedExp + "</EXP>";
                }

                // UTF-8 encoding
                byte[] rawPayloadBytes = Encoding.UTF8.GetBytes(reconstructed);
                // Signature text that is not valid base64 throws FormatException, which the catch
                // turns into false.
                byte[] signatureBytes = Convert.FromBase64String(signatureB64);

                bool ok;
                // ECC public key blob
                byte[] hardcodedKeyBlob = Convert.FromBase64String("RUNTNUIAAAAAWw9oiIIzyY0v0lXXb1dVF+QNB8RiqcsjXSDnWmtIXXKfSKS/ythFTXM28e7L8yvHwUXjSkQD4WiqQMWwiULpw+kM6NGfPhf6qr6hMLn+RV9Bl/uOL7YW/mDQUrUkfLrZXtXBuWL2b2SjmYwv1QWlfvrTNGdbx69vkf6rYSGKvA==");
                // The blob is imported as an ECC public key, and VerifyData hashes the rebuilt
                // bytes with SHA-256 before checking the signature.
                using (var key = CngKey.Import(hardcodedKeyBlob, CngKeyBlobFormat.EccPublicBlob))
                using (var dsa = new ECDsaCng(key) { HashAlgorithm = CngAlgorithm.Sha256 })
                    ok = dsa.VerifyData(rawPayloadBytes, signatureBytes);

                if (!ok) return false;

                // Binding check: reject if license ID does not match the hardware-fingerprinted device ID
                string currentDeviceId = DAT_Global.RegData?.SystemID
                                       ?? new ENG_Initialization().GenerateUID("NORRELIX");
                if (wedId != currentDeviceId) return false;

                // Expiry check
                DateTime exp;
                // The expiry must be exactly 14 digits in yyyyMMddHHmmss form and is compared with
                // local time. Text that cannot be parsed rejects the license.
                if (DateTime.TryParseExact(wedExp, "yyyyMMddHHmmss", null,
                        System.Globalization.DateTimeStyles.None, out exp))
                {
                    if (DateTime.Now > exp) return false;
                }
                else return false;

                // When RegData is null, the license is still accepted but no metadata is stored.
                if (DAT_Global.RegData != null)
                {
                    // Populate license metadata for runtime use
                    DAT_Global.RegData.User = user;
                    DAT_Global.RegData.WebExpDate = exp;

                    // Decrypt FTP data if present (after signature verification)
                    if (!string.IsNullOrEmpty(ftpEncrypted))
                    {
                        ENG_Cripto cripto = new ENG_Cripto();
                        // Decryption is keyed by the license ID and runs only after the signature
                        // and expiry checks have passed.
                        string decryptedData = cripto.DecryptFtpData(ftpEncrypted, wedId);
                        
                        if (!string.IsNullOrEmpty(decryptedData))
                        {
                            // Parse decrypted format: host;user;password;path
                            string[] parts = decryptedData.Split(new[] { ';' });
                            // Results with fewer than four parts are ignored. Parts beyond the
                            // fourth are dropped, so a value containing ';' is split.
                            if (parts.Length >= 4)
                            {
                                // Populate runtime connection fields only (not persisted)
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
                // Exception handling: log internally but always return false (fail-safe)
                if (DAT_Global.Log != null)
                {
                    DAT_Global.Log.LogWrite("ENG_License-Exception: " + ex.Message);
                }
                return false;
            }
        }
    }
}
