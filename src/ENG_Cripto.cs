/*
 * The program's encodings. AES-CBC (PKCS7) decrypts the data files that LoadXML finds marked as
 * encrypted (key from AesKeyFromString, IV secretkey), the FTP fields of a licence (encrypted for
 * its MachineID) and the firmware files that Pan_Sett uploads; those two carry their IV in their
 * first 16 bytes, base64 encoded. ComputeHash is the SHA-256 of an operator's password, stored in
 * the accounts file and compared as base64 text.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace NORRELIX
{
    public partial class ENG_Cripto
    {
        /// <summary>The IV of the encrypted data files.</summary>
        public byte[] secretkey => MD5.HashData(Encoding.UTF8.GetBytes(IvSecret()));

        /// <summary>A 256-bit AES key: the SHA-256 of the text.</summary>
        public byte[] AesKeyFromString(string text) => SHA256.HashData(Encoding.UTF8.GetBytes(text));

        public byte[] KeyFromBase64(string base64) => Convert.FromBase64String(base64.Trim());

        public string DecryptStringFromBytes_Aes(byte[] cipherText, byte[] key, byte[] iv)
            => Encoding.UTF8.GetString(Decrypt(cipherText, key, iv));

        /// <summary>"host;user;pass;path", from base64 of IV + cipher encrypted with the machine ID's key.</summary>
        public string DecryptFtpData(string data, string machineId)
            => Encoding.UTF8.GetString(DecryptWithIv(data, AesKeyFromString(machineId)));

        public byte[] DecryptFirmwareBytes(string text) => DecryptWithIv(text, AesKeyFromString(FirmwareSecret()));

        public string ComputeHash(string password) => Convert.ToBase64String(SHA256.HashData(Encoding.UTF8.GetBytes(password)));

        private byte[] DecryptWithIv(string base64, byte[] key)
        {
            byte[] all = KeyFromBase64(base64);
            return Decrypt(all.AsSpan(16).ToArray(), key, all.AsSpan(0, 16).ToArray());
        }

        private static byte[] Decrypt(byte[] cipherText, byte[] key, byte[] iv)
        {
            using Aes aes = Aes.Create();
            aes.Key = key;
            return aes.DecryptCbc(cipherText, iv);
        }
    }
}
