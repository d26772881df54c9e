/*
 * Prepares the application at start-up. It creates the user data folder from default files beside
 * the executable, then loads settings, teams, drivers and cars from XML into DAT_Global. It also
 * picks the language dictionary, lists the installed voices, derives a machine identifier and
 * opens the USB HID-to-UART lap-counter bridge. The team, driver and car loaders read
 * DAT_Global.CurrentSetting.DriverFolder, so Get_Init_Settings must succeed before they run. The
 * three identifier methods hash the application name plus hardware values into the same
 * XXXX-XXXX-XXXX-XXXX shape. ConnectEzLap leaves the opened handle in CurrentSetting.EzLapPtr.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Management;
using System.Reflection;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;
using SLABHIDTOUART_DLL;
using static SLABHIDTOUART_DLL.SLABHIDTOUART;

namespace NORRELIX
{
    public class ENG_Initialization
    {
        /// <summary>
        /// Returns true and does nothing when the folder already exists. Returns false after
        /// creating it, which lets the caller detect a first run. Paths are built by plain
        /// concatenation, so the separator must come from folderName or from the resource strings.
        /// </summary>
        public bool CheckAppFolders(string folderName)
        {
            if (!Directory.Exists(folderName))
            {
                string currDir = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);

                // Create System Folders + sottocartelle
                Directory.CreateDirectory(folderName);
                Directory.CreateDirectory(folderName + Properties.Resources.DIR_DRIVERS);
                Directory.CreateDirectory(folderName + Properties.Resources.DIR_LANG);
                Directory.CreateDirectory(folderName + Properties.Resources.DIR_EXPORT);
                // File.Copy overwrites existing targets. A missing source file throws, and with no
                // catch here the exception reaches the caller.
                File.Copy(currDir + Properties.Resources.SETTINGS, folderName + Properties.Resources.SETTINGS, true);
                File.Copy(currDir + Properties.Resources.DRIVERS, folderName + Properties.Resources.DRIVERS, true);
                File.Copy(currDir + Properties.Resources.STD_CARS, folderName + Properties.Resources.STD_CARS, true);
                File.Copy(currDir + Properties.Resources.STD_TRACKS, folderName + Properties.Resources.STD_TRACKS, true);
                File.Copy(currDir + Properties.Resources.TEAMS, folderName + Properties.Resources.TEAMS, true);
                File.Copy(currDir + Properties.Resources.STD_FOLDERS, folderName + Properties.Resources.STD_FOLDERS, true);
                File.Copy(currDir + "PDFSharp.dll", folderName + "PDFSharp.dll", true);


                // Runs after the export folder has been created, so its existence check always
                // passes on this path.
                UpdateUserFolders(folderName);
                return false;
            }
            return true;
        }

        /// <summary>
        /// Copies each file without a dot in its name from the executable's export folder into the
        /// user's language-files location, overwriting what is there. It does this only when the
        /// user folder already has its export subfolder.
        /// </summary>
        public void UpdateUserFolders(string folderName)
        {
            if (Directory.Exists(folderName + Properties.Resources.DIR_EXPORT))
            {
                foreach (var file in Directory.GetFiles(Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location) + Properties.Resources.DIR_EXPORT))
                {
                    // The same rule as in SetLanguageDictionary: files whose names contain a dot
                    // are skipped.
                    if (!Path.GetFileName(file).Contains('.'))
                    {
                        File.Copy(file, folderName + Properties.Resources.DIR_LANG_FILES + Path.GetFileName(file), true);
                    }
                }
            }
        }

        /// <summary>
        /// Replaces DAT_Global.CurrentSetting with the loaded object. A null result and an
        /// exception show different messages, and both return false.
        /// </summary>
        public bool Get_Init_Settings(string folderName)
        {
            try
            {
                ENG_Serialization ser = new ENG_Serialization();
                DAT_Global.CurrentSetting = ser.LoadXML<DAT_Setting>(folderName + Properties.Resources.SETTINGS);
                if (DAT_Global.CurrentSetting == null)
                {
                    MessageBox.Show(Properties.Resources.BAD_STATE_SETTING, Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
                return true;
            }
            catch
            {
                MessageBox.Show(Properties.Resources.BAD_CONFIG_STATE, Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        public bool Init_Teams()
        {
            ENG_Serialization ser = new ENG_Serialization();
            // Starts from an empty list. If an exception occurs, the global stays empty; if the
            // load returns null, the global becomes null.
            DAT_Global.TeamList = new List<DAT_Team>();

            try
            {
                // The default file lives in StdFolder, but a file of the same name in DriverFolder
                // takes precedence. With Init's empty DriverFolder, the check resolves against the
                // current directory.
                string dir = DAT_Global.StdFolder + Properties.Resources.TEAMS;
                if (File.Exists(DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.TEAMS))
                {
                    dir = DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.TEAMS;
                }
                DAT_Global.TeamList = ser.LoadXML<List<DAT_Team>>(dir);
                if (DAT_Global.TeamList == null)
                {
                    MessageBox.Show(Properties.Resources.TEAMS_DEF_ERR, Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
                return true;
            }
            catch
            {
                MessageBox.Show(Properties.Resources.TEAMS_CORR_ERR, Properties.Resources.CORR, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }
        public bool Init_Drivers()
        {
            ENG_Serialization ser = new ENG_Serialization();
            // Same pattern as Init_Teams: it starts from an empty list and a file in DriverFolder
            // overrides the one in StdFolder.
            DAT_Global.ElencoDriver = new List<DAT_Driver>();

            try
            {
                string dir = DAT_Global.StdFolder + Properties.Resources.DRIVERS;
                if (File.Exists(DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.DRIVERS))
                {
                    dir = DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.DRIVERS;
                }
                DAT_Global.ElencoDriver = ser.LoadXML<List<DAT_Driver>>(dir);
                if (DAT_Global.ElencoDriver == null)
                {
                    MessageBox.Show(Properties.Resources.DRIVERS_DEF_ERR, Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
                return true;
            }
            catch
            {
                MessageBox.Show(Properties.Resources.DRIVERS_CORR_ERR, Properties.Resources.CORR, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }
        public bool Init_Cars()
        {
            ENG_Serialization ser = new ENG_Serialization();
            // ElencoCar is a single DAT_Car object rather than a list, but it is loaded with the
            // same override rule.
            DAT_Global.ElencoCar = new DAT_Car();

            try
            {
                string dir = DAT_Global.StdFolder + Properties.Resources.STD_CARS;
                if (File.Exists(DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.STD_CARS))
                {
                    dir = DAT_Global.CurrentSetting.DriverFolder + Properties.Resources.STD_CARS;
                }
                DAT_Global.ElencoCar = ser.LoadXML<DAT_Car>(dir);
                if (DAT_Global.ElencoCar == null)
                {
                    MessageBox.Show(Properties.Resources.CARS_DEF_ERR, Properties.Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Hand);
                    return false;
                }
                return true;
            }
            catch
            {
                MessageBox.Show(Properties.Resources.CARS_CORR_ERR, Properties.Resources.CORR, MessageBoxButton.OK, MessageBoxImage.Hand);
                return false;
            }
        }

        /// <summary>
        /// Reads a WMI property from the first instance that can be read. The loop breaks after the
        /// first read that does not throw, even when the value is null, so later instances are
        /// consulted only when a read throws. Returns an empty string when nothing is found.
        /// </summary>
        private static string Identifier(string wmiClass, string wmiProperty)
        {
            string result = string.Empty;
            ManagementClass mc = new ManagementClass(wmiClass);
            foreach (ManagementObject mo in mc.GetInstances())
            {
                if (result == string.Empty)
                {
                    try
                    {
                        if (mo[wmiProperty] != null)
                        {
                            result = mo[wmiProperty].ToString();
                        }
                        break;
                    }
                    catch { } // Qualche oggetto non supporta qualche GetProperty
                }
            }
            return result;
        }

        /// <summary>
        /// Tries UniqueId, then ProcessorId. If both are empty, it uses Name, or Manufacturer when
        /// Name is empty, and appends MaxClockSpeed. For example, empty ids and the name "X" give
        /// "X" followed by the clock-speed text.
        /// </summary>
        private static string CpuId()
        {
            string retVal = Identifier("Win32_Processor", "UniqueId");
            if (retVal == string.Empty)
            {
                retVal = Identifier("Win32_Processor", "ProcessorId");
                if (retVal == string.Empty)
                {
                    retVal = Identifier("Win32_Processor", "Name");
                    if (retVal == string.Empty)
                    {
                        retVal = Identifier("Win32_Processor", "Manufacturer");
                    }
                    retVal += Identifier("Win32_Processor", "MaxClockSpeed");
                }
            }
            DAT_Global.Log.LogWrite("ENG_Initialization-CpuId " + retVal);
            return retVal;
        }

        private static string BiosId()
        {
            // The three values are joined without separators, so an empty value simply vanishes
            // from the result.
            string result = Identifier("Win32_BIOS", "Manufacturer")
               + Identifier("Win32_BIOS", "SMBIOSBIOSVersion")
               + Identifier("Win32_BIOS", "SerialNumber");
            DAT_Global.Log.LogWrite("ENG_Initialization-BiosId " + result);
            return result;
        }

        private static string BaseId()
        {
            string result = Identifier("Win32_BaseBoard", "Model")
               + Identifier("Win32_BaseBoard", "Manufacturer")
               + Identifier("Win32_BaseBoard", "SerialNumber");
            DAT_Global.Log.LogWrite("ENG_Initialization-BaseId " + result);
            return result;
        }

        /// <summary>
        /// Hashes the application name plus the CPU, BIOS and board strings with MD5. The 16-byte
        /// digest is read as four 4-byte words in machine byte order. ENG_License falls back to
        /// this method when RegData is missing, so its output must match the ID inside license
        /// files.
        /// </summary>
        public string GenerateUID(string appName)
        {
            DAT_Global.Log.LogWrite("ENG_Initialization-GenerateUID");
            string precursor = appName + CpuId() + BiosId() + BaseId();
            // c# gives you an opportunity to hash the string with MD5
            byte[] bytes = Encoding.UTF8.GetBytes(precursor);
            MD5CryptoServiceProvider hasher = new MD5CryptoServiceProvider();
            byte[] hash = hasher.ComputeHash(bytes);
            // PadRight guarantees at least four characters, so Substring(0, 4) cannot throw. An
            // encoding longer than four characters keeps only its first four, and a short one such
            // as "A" becomes "A000".
            string sg1 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 0)).PadRight(4, '0');
            string sg2 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 4)).PadRight(4, '0');
            string sg3 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 8)).PadRight(4, '0');
            string sg4 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 12)).PadRight(4, '0');
            DAT_Global.Log.LogWrite("ENG_Initialization- GenerateUID():Complete");

            // The result is always 19 characters: four 4-character blocks joined by three hyphens.
            return string.Format("{0}-{1}-{2}-{3}", sg1.Substring(0, 4), sg2.Substring(0, 4), sg3.Substring(0, 4), sg4.Substring(0, 4));
        }

        /// <summary>
        /// Generates a unique system ID using SHA256 for improved collision resistance.
        /// </summary>
        /// <param name="appName">Application name to include in the hash</param>
        /// <returns>19-character formatted unique ID (XXXX-XXXX-XXXX-XXXX)</returns>
        public string GenerateNewUID(string appName)
        {
            DAT_Global.Log.LogWrite("ENG_Initialization-GenerateNewUID");
            // Uses the same input string as GenerateUID, but a different hash, so the two IDs for
            // the same machine are not interchangeable.
            string precursor = appName + CpuId() + BiosId() + BaseId();
            // SHA256 provides better collision resistance than MD5
            byte[] bytes = Encoding.UTF8.GetBytes(precursor);
            using (var hasher = new SHA256CryptoServiceProvider())
            {
                // Disposing the provider at the end of the using block releases its resources; the
                // hash bytes remain usable in the lines that follow.
                byte[] hash = hasher.ComputeHash(bytes);
                // Use 16 bytes from the 32-byte hash to maintain compatibility with existing 4-block format
                string sg1 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 0)).PadRight(4, '0');
                string sg2 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 4)).PadRight(4, '0');
                string sg3 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 8)).PadRight(4, '0');
                string sg4 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 12)).PadRight(4, '0');

                return string.Format("{0}-{1}-{2}-{3}", sg1.Substring(0, 4), sg2.Substring(0, 4), sg3.Substring(0, 4), sg4.Substring(0, 4));
            }
        }

        /// <summary>
        /// Generates a unique system ID using Hardware.Info with SHA256.
        /// This method uses a more robust hardware detection library.
        /// The generated identifier is cached and protected using DataProtectionScope.CurrentUser.
        /// </summary>
        /// <param name="appName">Application name to include in the hash</param>
        /// <returns>19-character formatted unique ID (XXXX-XXXX-XXXX-XXXX)</returns>
        public string GenerateNewUIDHardwareInfo(string appName)
        {
            // The cached value is stored under the current user's hive as base64 of
            // DPAPI-protected bytes, so only the same Windows user account can unprotect it.
            const string registryPath = @"HKEY_CURRENT_USER\Software\NORRELIX";
            const string registryKeyName = "SystemID";
            
            // Try to retrieve cached hardware identifier from registry
            try
            {
                // A missing value or one that is not a string yields null, and the method goes on
                // to generate a new ID.
                string cachedValue = Microsoft.Win32.Registry.GetValue(registryPath, registryKeyName, null) as string;
                if (!string.IsNullOrEmpty(cachedValue))
                {
                    // Decrypt using ProtectedData
                    byte[] entropy = null;
                    byte[] encryptedData = Convert.FromBase64String(cachedValue);
                    // Bad base64, data protected by another user or corrupt bytes all throw. The
                    // catch below then lets a new ID be generated and written over the old value.
                    byte[] decryptedBytes = ProtectedData.Unprotect(encryptedData, entropy, DataProtectionScope.CurrentUser);
                    string cachedId = Encoding.UTF8.GetString(decryptedBytes);
                    
                    DAT_Global.Log.LogWrite("ENG_Initialization-GenerateNewUIDHardwareInfo: Retrieved cached identifier.");
                    // The cached ID is returned without querying hardware again, so once stored it
                    // stays fixed even if the hardware changes.
                    return cachedId;
                }
            }
            catch (Exception ex)
            {
                DAT_Global.Log.LogWrite("ENG_Initialization-GenerateNewUIDHardwareInfo: Cache retrieval failed: " + ex.Message);
                // Continue to generate new identifier if cache read fails
            }

            // Generate new hardware identifier
            DAT_Global.Log.LogWrite("ENG_Initialization-GenerateNewUIDHardwareInfo");
            
            // The hardware values are appended only after all three queries succeed. If any query
            // throws, the hash input is the application name alone.
            string systemInfo = appName; // Start with app name
            try
            {
                // Use Hardware.Info library to get more reliable hardware identifiers
                Hardware.Info.HardwareInfo hardwareInfo = new();
                
                // These three refresh calls fill CpuList, BiosList and MotherboardList, which are
                // read below.
                hardwareInfo.RefreshCPUList(true, 500, true);
                hardwareInfo.RefreshBIOSList();
                hardwareInfo.RefreshMotherboardList();

                string cpuId = string.Empty;
                // The ?? operator falls back to Name only when ProcessorId is null, not when it is
                // an empty string.
                if (hardwareInfo.CpuList.Count > 0)
                {
                    // Use the first CPU's processor ID or name
                    cpuId = hardwareInfo.CpuList[0].ProcessorId ?? hardwareInfo.CpuList[0].Name ?? string.Empty;
                }
                
                string biosSerial = string.Empty;
                if (hardwareInfo.BiosList.Count > 0)
                {
                    biosSerial = hardwareInfo.BiosList[0].SerialNumber ?? string.Empty;
                }
                
                string motherboardSerial = string.Empty;
                if (hardwareInfo.MotherboardList.Count > 0)
                {
                    motherboardSerial = hardwareInfo.MotherboardList[0].SerialNumber ?? string.Empty;
                }

                systemInfo = systemInfo + cpuId + biosSerial + motherboardSerial;
            }
            catch (Exception ex)
            {
                DAT_Global.Log.LogWrite("ENG_Initialization-GenerateNewUIDHardwareInfo: Hardware.Info failed: " + ex.Message);
            }

            // Generate hash from hardware identifier
            byte[] bytes = Encoding.UTF8.GetBytes(systemInfo);
            string generatedId = string.Empty;
            // Uses the same SHA-256 hashing and 4-block formatting as GenerateNewUID, but over
            // different input text.
            using (var hasher = new SHA256CryptoServiceProvider())
            {
                byte[] hash = hasher.ComputeHash(bytes);
                string sg1 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 0)).PadRight(4, '0');
                string sg2 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 4)).PadRight(4, '0');
                string sg3 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 8)).PadRight(4, '0');
                string sg4 = Base36Library.Base36.Encode(BitConverter.ToUInt32(hash, 12)).PadRight(4, '0');
                generatedId = string.Format("{0}-{1}-{2}-{3}", sg1.Substring(0, 4), sg2.Substring(0, 4), sg3.Substring(0, 4), sg4.Substring(0, 4));
            }
            
            // Cache the generated identifier with DPAPI encryption
            try
            {
                // A null entropy value ties the protection only to the current user scope.
                byte[] entropy = null;
                byte[] plainBytes = Encoding.UTF8.GetBytes(generatedId);
                byte[] encryptedData = ProtectedData.Protect(plainBytes, entropy, DataProtectionScope.CurrentUser);
                string encryptedBase64 = Convert.ToBase64String(encryptedData);
                
                // Registry.SetValue creates the key if it does not exist.
                Microsoft.Win32.Registry.SetValue(registryPath, registryKeyName, encryptedBase64);
                DAT_Global.Log.LogWrite("ENG_Initialization-GenerateNewUIDHardwareInfo: Cached hardware identifier.");
            }
            catch (Exception ex)
            {
                // A failed write is only logged, so the next call generates the ID again.
                DAT_Global.Log.LogWrite("ENG_Initialization-GenerateNewUIDHardwareInfo: Cache storage failed: " + ex.Message);
                // Continue even if cache write fails
            }

            return generatedId;
        }

        /// <summary>
        /// Rebuilds availableLang and the merged dictionaries from scratch. Every dotless file
        /// under the export folder, subfolders included, that contains the LocalizationLanguageName
        /// key adds its name to the list. Files whose remaining text contains ".culture." are also
        /// merged. A missing folder throws DirectoryNotFoundException.
        /// </summary>
        public void SetLanguageDictionary(ResourceDictionary dict)
        {
            DirectoryInfo drInfo = new DirectoryInfo(DAT_Global.StdFolder + Properties.Resources.DIR_EXPORT);
            DAT_Global.availableLang.Clear();
            dict.MergedDictionaries.Clear();
            foreach (var file in drInfo.GetFiles("*.*", SearchOption.AllDirectories))
            {
                if (!file.Name.Contains('.')) // Scarto file con in nome un punto perchè sicuramente un file di sistema (.inf etc...)
                {
                    ENG_Serialization ser = new ENG_Serialization();
                    string bodyfile = string.Empty;
                    // FileShare.ReadWrite lets the read succeed while another process has the file
                    // open for writing.
                    using (FileStream sr = new FileStream(file.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader stream = new StreamReader(sr))
                        {
                            bodyfile = stream.ReadToEnd();
                        }
                    }
                    if (bodyfile.Contains("<s:String x:Key=\"LocalizationLanguageName\">"))
                    {
                        // lang holds everything after the key, not just the name. The name is cut
                        // at the first "</", and a file without "</" makes Substring throw.
                        string lang = bodyfile.Substring(bodyfile.IndexOf("<s:String x:Key=\"LocalizationLanguageName\">") + "<s:String x:Key=\"LocalizationLanguageName\">".Length);
                        DAT_Global.availableLang.Add(lang.Substring(0, lang.IndexOf("</")));
                        // The culture test searches the whole remainder of the file. For example,
                        // with culture en-US, the text ".en-US." anywhere after the key selects
                        // the file.
                        if (lang.Contains("." + Thread.CurrentThread.CurrentCulture.ToString() + @"."))
                        {
                            // Every matching file is merged, so more than one dictionary can be
                            // added, in the order the files are listed.
                            ResourceDictionary newDict = (ResourceDictionary)XamlReader.Parse(bodyfile);
                            dict.MergedDictionaries.Add(newDict);

                        }
                    }
                }
            }
            // Falls back to the bundled dictionary only when no file matched the current culture,
            // including when the folder holds no language files.
            if (dict.MergedDictionaries.Count == 0)
            {
                using (FileStream sr = new FileStream(DAT_Global.StdFolder + Properties.Resources.DICT_DIR, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    ResourceDictionary newDict = (ResourceDictionary)XamlReader.Load(sr);
                    dict.MergedDictionaries.Add(newDict);
                }
            }



        }

        /// <summary>
        /// Appends "Name - Culture" for each installed voice, such as a culture shown as "en-US".
        /// It does not clear the caller's list, so calling it twice duplicates the entries.
        /// </summary>
        public void Syntet(List<string> AvailableVoice) 
        {
            using (SpeechSynthesizer synthesizer = new SpeechSynthesizer())
            {
                foreach (var item in synthesizer.GetInstalledVoices())
                {
                    var info = item.VoiceInfo;
                    AvailableVoice.Add(info.Name + @" - " + info.Culture);
                }
            }
        }

        /// <summary>
        /// Opens the first bridge with the fixed vendor and product IDs. It then reads the part
        /// number, sets the UART to 38400 baud, 8 data bits, no parity, long stop bit and no flow
        /// control, and sets timeouts of 1 and 2000. Returns true only when every step reports
        /// HID_UART_SUCCESS.
        /// </summary>
        public bool ConnectEzLap()
        {
            uint numDevices = 0;
            int ret = HID_UART_SUCCESS;
            ushort VID = 0x10C4; // USB Vendor ID
            ushort PID = 0x86B9; // USB Product ID

            // The buffer starts from DAT_Global.StdStr with capacity 260, and HidUart_GetString
            // writes the device path into it.
            StringBuilder devicePath = new StringBuilder(DAT_Global.StdStr, 260);

            if (SLABHIDTOUART.HidUart_GetNumDevices(ref numDevices, VID, PID) == HID_UART_SUCCESS)
            {
                IntPtr Device = IntPtr.Zero;

                // Stops at the first device that opens. EzLapPtr is written on every attempt, so
                // it holds the handle from the last open call.
                for (uint deviceNum = 0; deviceNum < numDevices; deviceNum++)
                {

                    if (SLABHIDTOUART.HidUart_GetString(deviceNum, VID, PID, devicePath, HID_UART_GET_PATH_STR) == HID_UART_SUCCESS)
                    {
                        ret = SLABHIDTOUART.HidUart_Open(ref Device, deviceNum, VID, PID);

                        DAT_Global.CurrentSetting.EzLapPtr = Device;
                        if (ret == HID_UART_SUCCESS)
                        {
                            break;
                        }
                    }
                }
                // ret holds the result of the last open attempt, and a failure here ends with
                // false.
                if (ret != HID_UART_SUCCESS)
                {
                    return false;
                }
            }
            // Each later step runs only when the previous one succeeded, so the first failing call
            // decides the final result.
            if (ret == HID_UART_SUCCESS)
            {
                // Filter out further devices of unknown type to prevent return 
                // PART_RESERVED since we cannot send GetPartNumber to an unknown 
                // device type.
                byte rPart = 0;
                byte rVer = 0;
                // The part number and version go into locals that are then discarded; only the
                // success status matters.
                ret = SLABHIDTOUART.HidUart_GetPartNumber(DAT_Global.CurrentSetting.EzLapPtr, ref rPart, ref rVer);
            }
            if (ret == HID_UART_SUCCESS)
            {
                // Configure the USB to UART bridge
                ret = SLABHIDTOUART.HidUart_SetUartConfig(DAT_Global.CurrentSetting.EzLapPtr, 38400,
                                                                HID_UART_EIGHT_DATA_BITS, HID_UART_NO_PARITY,
                                                                HID_UART_LONG_STOP_BIT, HID_UART_NO_FLOW_CONTROL);
            }
            if (ret == HID_UART_SUCCESS)
            {
                ret = SLABHIDTOUART.HidUart_SetTimeouts(DAT_Global.CurrentSetting.EzLapPtr, 1, 2000);
            }


            if (ret == HID_UART_SUCCESS)
            {
                return true;
            }
            else
            {
                return false;
            }

        } 

    }
}
