/*
 * Prepares the per-user data folder and loads the application's configuration objects into
 * DAT_Global. CheckAppFolders seeds the folder from the template files in the application
 * directory. Get_Init_Settings must run before Init_Teams, Init_Drivers, Init_Cars and
 * ConnectEzLap, because they all read or write DAT_Global.CurrentSetting. The class also derives a
 * machine identifier from WMI or Hardware.Info data, merges the UI language dictionaries, lists
 * the installed speech voices and opens the HID-to-UART timing receiver.
 */
using Hardware.Info;
using SLABHIDTOUART_DLL;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Speech.Synthesis;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Markup;

namespace NORRELIX
{
    public class ENG_Initialization
    {



        /// <summary>
        /// Returns true if the folder already existed and false if it was just created and seeded.
        /// A missing template file makes File.Copy throw out of here after the folder exists, and a
        /// later call would then return true without seeding it again.
        /// </summary>
        public Boolean CheckAppFolders(string folderName)
        {
            

            if (!Directory.Exists(folderName))//se non esiste la cartella
            {
                // Trailing separators are trimmed because every path below appends a leading
                // backslash.
                String itemPath = System.AppContext.BaseDirectory.TrimEnd('\\', '/');

                Directory.CreateDirectory(folderName);
                Directory.CreateDirectory(folderName + @"\Export\");
                Directory.CreateDirectory(folderName + @"\Lang\");
                Directory.CreateDirectory(folderName + @"\Users\");
                Directory.CreateDirectory(folderName + @"\Logos\");
                Directory.CreateDirectory(folderName + @"\Categorie\");
                // The overwrite flag is true, but these copies only run when the folder did not
                // exist before.
                File.Copy(itemPath + @"\Setting.xml", folderName + @"\Setting.xml", true);
                File.Copy(itemPath + @"\DriverList.xml", folderName + @"\DriverList.xml", true);
                File.Copy(itemPath + @"\CarList.xml", folderName + @"\CarList.xml", true);
                File.Copy(itemPath + @"\FileTemplate.xml", folderName + @"\FileTemplate.xml", true);
                File.Copy(itemPath + @"\TeamList.xml", folderName + @"\TeamList.xml", true);
                File.Copy(itemPath + @"\TrackList.xml", folderName + @"\TrackList.xml", true);
                File.Copy(itemPath + @"\DriverList.csv", folderName + @"\DriverList.csv", true);
                // MainWindow copies these into a data folder chosen in Settings.
                File.Copy(itemPath + @"\Cars.xml", folderName + @"\Cars.xml", true);
                File.Copy(itemPath + @"\GroupInt.xml", folderName + @"\GroupInt.xml", true);
                File.Copy(itemPath + @"\Teams.xml", folderName + @"\Teams.xml", true);
                File.Copy(itemPath + @"\DriversData.xml", folderName + @"\DriversData.xml", true);
                File.Copy(itemPath + @"\Users.xml", folderName + @"\Users.xml", true);

                // Must follow the creation of the Lang subfolder, because UpdateUserFolders does
                // nothing when that folder is missing.
                UpdateUserFolders(folderName);

                return false;
            }
            else
                return true;
        }
        /// <summary>
        /// Copies the language files from the application's Lang folder into the user's Lang
        /// folder, overwriting them, so edits to those user copies are replaced on every call. Only
        /// top-level files are copied.
        /// </summary>
        public void UpdateUserFolders(String folderName)
        {

            if (Directory.Exists(folderName + @"\Lang\"))
            {
                String itemPath = System.AppContext.BaseDirectory.TrimEnd('\\', '/');

                string[] files = Directory.GetFiles(itemPath + @"\Lang\");
                foreach (string s in files)
                {
                    // Any file whose name contains this text is skipped.
                    if (!Path.GetFileName(s).Contains("Setting.xml"))
                        File.Copy(s, folderName + @"\Lang\" + Path.GetFileName(s), true);
                }

            }
        }

        /// <summary>
        /// folderName must end with a separator, because the file name is appended directly to it.
        /// Returns false and shows a message when loading throws or yields null.
        /// </summary>
        public Boolean Get_Init_Settings(string folderName )
        {
            
            ENG_Serialization serialObj=new ENG_Serialization();

            try
            {
                DAT_Global.CurrentSetting = serialObj.LoadXML<DAT_Setting>(folderName + "Setting.xml");

                if(DAT_Global.CurrentSetting == null)
                {
                    MessageBox.Show("The Setting.xml file is damaged and cannot be de-serialized", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }
                return true;

            }
            catch
            {
                MessageBox.Show("Setting.xml file does not exist or is damaged!", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                return false;
            }

        }

        /// <summary>
        /// Loads the team list, preferring a copy in CurrentSetting.DriverFolder over the one in
        /// StdFolder. If CurrentSetting is null, the dereference throws inside the try and is
        /// reported as a missing or damaged file.
        /// </summary>
        public Boolean Init_Teams()
        {
           

            ENG_Serialization serialObj = new ENG_Serialization();
            // The list is reset first, so when LoadXML throws it stays empty, while a null result
            // leaves it null.
            DAT_Global.TeamList = new List<DAT_Team>();

            try
            {
                var item = DAT_Global.StdFolder + "TeamList.xml";
                if (File.Exists(DAT_Global.CurrentSetting.DriverFolder + "TeamList.xml"))
                    item = DAT_Global.CurrentSetting.DriverFolder + "TeamList.xml";

                DAT_Global.TeamList = serialObj.LoadXML<List<DAT_Team>>(item);

               
                if (DAT_Global.TeamList == null)
                {
                    MessageBox.Show("The TeamList.xml file is damaged and cannot be de-serialized", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                return true;

            }
            catch
            {
                MessageBox.Show("File TeamList.xml does not exist or is damaged!", "Team List Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return false;
            }
           
        }



        /// <summary>
        /// Follows the same lookup order and failure handling as Init_Teams, but loads into
        /// DAT_Global.ElencoDriver.
        /// </summary>
        public Boolean Init_Drivers()
        {
           

        
            ENG_Serialization serialObj = new ENG_Serialization();
            DAT_Global.ElencoDriver = new List<DAT_Driver>();

            try
            {
                var item = DAT_Global.StdFolder + "DriverList.xml";
                if (File.Exists(DAT_Global.CurrentSetting.DriverFolder + "DriverList.xml"))
                    item = DAT_Global.CurrentSetting.DriverFolder + "DriverList.xml";

                DAT_Global.ElencoDriver = serialObj.LoadXML<List<DAT_Driver>>(item);

               
                if (DAT_Global.ElencoDriver == null)
                {
                    MessageBox.Show("The DriverList.xml file is damaged and cannot be de-serialized", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }

                return true;

            }
            catch
            {
                MessageBox.Show("File DriverList.xml does not exist or is damaged!", "Driver List Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return false;
            }
         
        }


        /// <summary>
        /// Unlike the other loaders, this one loads a single DAT_Car object rather than a list,
        /// using the same folder lookup order.
        /// </summary>
        public Boolean Init_Cars()
        {
           

            ENG_Serialization serialObj = new ENG_Serialization();
            DAT_Global.ElencoCar = new DAT_Car();

            try
            {
                var item = DAT_Global.StdFolder + "CarList.xml";
                if (File.Exists(DAT_Global.CurrentSetting.DriverFolder + "CarList.xml"))
                    item = DAT_Global.CurrentSetting.DriverFolder + "CarList.xml";

                DAT_Global.ElencoCar = serialObj.LoadXML<DAT_Car>(item);

               

                if (DAT_Global.ElencoCar == null)
                {
                    MessageBox.Show("The CarList.xml file is damaged and cannot be de-serialized", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    return false;
                }



                return true;

            }
            catch
            {
                MessageBox.Show("File CarList.xml does not exist or is damaged!", "Car List Error", MessageBoxButton.OK, MessageBoxImage.Error);

                return false;
            }
            
        }
        /// <summary>
        /// Returns the value of the property from the first WMI instance of the class whose read
        /// does not throw. A null property on that instance still ends the loop and gives "". With
        /// no instances, or when every read throws, the result is "".
        /// </summary>
        private static string Identifier(string wmiClass, string wmiProperty)
        {
            string result = "";

            foreach (System.Management.ManagementObject mo in new System.Management.ManagementClass(wmiClass).GetInstances())
            {
                if (result == "")
                {
                    try
                    {
                        if (mo[wmiProperty] != null)
                        {
                            result = mo[wmiProperty].ToString();
                        }
                        // The break sits inside the try, so the loop only moves on to the next
                        // instance after an exception.
                        break;
                    }
                    catch
                    {
                    }
                }
            }
            return result;
        }


        /// <summary>
        /// Falls back through UniqueId, then ProcessorId, then Name or Manufacturer. For example,
        /// with the first two empty and Name "X", the result is "X" followed by the MaxClockSpeed
        /// string.
        /// </summary>
        private static string CpuId()
        {


            string retVal = Identifier("Win32_Processor", "UniqueId");
            if (retVal == "")
            {
                retVal = Identifier("Win32_Processor", "ProcessorId");
                if (retVal == "")
                {
                    retVal = Identifier("Win32_Processor", "Name");
                    if (retVal == "")
                    {
                        retVal = Identifier("Win32_Processor", "Manufacturer");

                    }
                    // MaxClockSpeed is appended only on this branch, where both UniqueId and
                    // ProcessorId came back empty.
                    retVal += Identifier("Win32_Processor", "MaxClockSpeed");
                }
            }
            DAT_Global.Log.LogWrite("CPUID = " + retVal);
            return retVal;
        }

        /// <summary>
        /// Each piece that is missing contributes "", so the result can be shorter on some machines
        /// or even empty.
        /// </summary>
        private static string BiosId()
        {
            string retVal = Identifier("Win32_BIOS", "Manufacturer")
            + Identifier("Win32_BIOS", "SerialNumber")
            + Identifier("Win32_BIOS", "IdentificationCode");
            DAT_Global.Log.LogWrite("BISID = " + retVal);
            return retVal;
        }
        private static string BaseId()
        {
            string retVal = Identifier("Win32_BaseBoard", "Model")
            + Identifier("Win32_BaseBoard", "Manufacturer")
            + Identifier("Win32_BaseBoard", "SerialNumber");
            DAT_Global.Log.LogWrite("BaseID = " + retVal);
            return retVal;
        }

        /// <summary>
        /// Genera un UID Hardware senza dipendenze esterne
        /// </summary>
        /// <param name="appName">nome app</param>
        public string GenerateUID(string appName)
        {
            // Hashes the same input as GenerateNewUID, but with MD5, so the two methods give
            // different IDs on the same machine. CheckLicense compares against this variant when
            // RegData has no SystemID.
            DAT_Global.Log.LogWrite("Old Method!");

            // Changing the appName text or the order of these parts changes every ID that has
            // already been issued.
            string strCombinedHardwareString = appName + CpuId() + BiosId() + BaseId();
            byte[] strCombinedHardwareByte = System.Text.Encoding.UTF8.GetBytes(strCombinedHardwareString);
            using (var md5 = MD5.Create())
            {
                var hashBytes = md5.ComputeHash(strCombinedHardwareByte);

                // Only hash bytes 0–15 are used, read as four UInt32 values in machine byte order.
                // PadRight and Substring fix each group at four characters: for example "7K"
                // becomes "7K00", and "ABCDEFG" becomes "ABCD".
                string p1 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 0)).PadRight(4, '0');
                string p2 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 4)).PadRight(4, '0');
                string p3 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 8)).PadRight(4, '0');
                string p4 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 12)).PadRight(4, '0');

                DAT_Global.Log.LogWrite("UDID generated");

                

               return string.Format("{0}-{1}-{2}-{3}",
                                            p1.Substring(0, 4),
                                            p2.Substring(0, 4),
                                            p3.Substring(0, 4),
                                            p4.Substring(0, 4));

            }


        }

        /// <summary>
        /// Genera un UID Hardware tramite SHA256
        /// </summary>
        public string GenerateNewUID(string appName)
        {
            // Builds the same input and groups as GenerateUID, but takes the first 16 bytes of a
            // SHA256 hash, so the other 16 bytes are ignored.
            DAT_Global.Log.LogWrite("New Method (SHA256)");

            string strCombinedHardwareString = appName + CpuId() + BiosId() + BaseId();
            byte[] strCombinedHardwareByte = System.Text.Encoding.UTF8.GetBytes(strCombinedHardwareString);

            using (var SHA = SHA256.Create())
            {
                var hashBytes = SHA.ComputeHash(strCombinedHardwareByte);


                string p1 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 0)).PadRight(4, '0');
                string p2 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 4)).PadRight(4, '0');
                string p3 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 8)).PadRight(4, '0');
                string p4 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 12)).PadRight(4, '0');

                return string.Format("{0}-{1}-{2}-{3}",
                                            p1.Substring(0, 4),
                                            p2.Substring(0, 4),
                                            p3.Substring(0, 4),
                                            p4.Substring(0, 4));
            }


        }

        /// <summary>
        /// Generates a stable, hardware-based UID that persists across application restarts.
        /// The UID is cached, protected, in the Registry.
        /// Hardware components used: CPU ProcessorId, BIOS SerialNumber, Motherboard SerialNumber.
        /// </summary>
        /// <param name="appName">Application name</param>
        /// <returns>UID in format "XXXX-XXXX-XXXX-XXXX" (Base36 encoded)</returns>
        public string GenerateNewUIDHardwareInfo(string appName)
        {
            // Registry.GetValue returns null when the key or value is absent, and SetValue below
            // creates the key when needed.
            string registryKeyPath = @"HKEY_CURRENT_USER\SOFTWARE\SolutionRaceStrategy";
            string registryValueName = "SecureID";

            // 1. TENTARE LETTURA DA REGISTRY
            try
            {
                string storedUID = Microsoft.Win32.Registry.GetValue(
                    registryKeyPath,
                    registryValueName,
                    null) as string;

                // A cached value is returned as it is, without checking it against the current
                // hardware.
                if (!string.IsNullOrEmpty(storedUID))
                {
                    byte[] encryptedBytes = Convert.FromBase64String(storedUID);
                    // CurrentUser scope means only the same Windows user profile can unprotect the
                    // value. Any failure here, including bad Base64, falls through to generating a
                    // new UID, which is then stored in place of the old value.
                    byte[] decryptedBytes = ProtectedData.Unprotect(encryptedBytes, null, DataProtectionScope.CurrentUser);
                    string decryptedUID = Encoding.UTF8.GetString(decryptedBytes);

                    DAT_Global.Log.LogWrite("UDID loaded from Registry");
                    return decryptedUID;
                }
            }
            catch (Exception ex)
            {
                DAT_Global.Log.LogWrite("Failed to read UID from Registry: " + ex.Message);
            }

            // 2. GENERA NUOVO UID (solo se non trovato in registry)
            DAT_Global.Log.LogWrite("Generating new UID from hardware...");

            // If hardware detection throws, the hash input stays as appName alone.
            string strCombinedHardwareString = appName;

            try
            {
                var hardwareInfo = new HardwareInfo();

                // Forza la rilettura
                hardwareInfo.RefreshCPUList(true, 500, true);
                hardwareInfo.RefreshBIOSList();
                hardwareInfo.RefreshMotherboardList();

                // Usa la prima property disponibile dalla lista
                string cpuId = "";
                if (hardwareInfo.CpuList.Count > 0)
                {
                    // The ?? operator falls back only on null, so an empty ProcessorId is used as
                    // it is rather than Name.
                    cpuId = hardwareInfo.CpuList[0].ProcessorId ?? hardwareInfo.CpuList[0].Name ?? "";
                }

                string biosSerial = "";
                if (hardwareInfo.BiosList.Count > 0)
                {
                    biosSerial = hardwareInfo.BiosList[0].SerialNumber ?? "";
                }

                string mbSerial = "";
                if (hardwareInfo.MotherboardList.Count > 0)
                {
                    mbSerial = hardwareInfo.MotherboardList[0].SerialNumber ?? "";
                }

                // Reads only the first CPU, BIOS and motherboard entry, and these readings differ
                // from the WMI properties used by CpuId, BiosId and BaseId.
                strCombinedHardwareString += cpuId + biosSerial + mbSerial;
            }
            catch (Exception ex)
            {
                DAT_Global.Log.LogWrite("Hardware detection error: " + ex.Message);
                // Se WMI fallisce, usa comunque l'AppName
            }

            // Genera UID da hardware
            byte[] strCombinedHardwareByte = System.Text.Encoding.UTF8.GetBytes(strCombinedHardwareString);
            string generatedUID = "";

            // Splits the hash into the same four Base36 groups as GenerateNewUID.
            using (var SHA = SHA256.Create())
            {
                var hashBytes = SHA.ComputeHash(strCombinedHardwareByte);

                string p1 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 0)).PadRight(4, '0');
                string p2 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 4)).PadRight(4, '0');
                string p3 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 8)).PadRight(4, '0');
                string p4 = Base36.Encode(BitConverter.ToUInt32(hashBytes, 12)).PadRight(4, '0');

                generatedUID = string.Format("{0}-{1}-{2}-{3}",
                    p1.Substring(0, 4),
                    p2.Substring(0, 4),
                    p3.Substring(0, 4),
                    p4.Substring(0, 4));
            }

            // 3. SALVARE UID IN REGISTRY (per velocizzare avvii successivi)
            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(generatedUID);
                // The value is protected with DPAPI before storage, which is why the read path
                // Base64-decodes and unprotects it.
                byte[] protectedBytes = ProtectedData.Protect(plainBytes, null, DataProtectionScope.CurrentUser);
                string protectedUID = Convert.ToBase64String(protectedBytes);

                Microsoft.Win32.Registry.SetValue(
                    registryKeyPath,
                    registryValueName,
                    protectedUID);

                DAT_Global.Log.LogWrite("UID saved to Registry for fast future access");
            }
            catch (Exception ex)
            {
                // A failed save is only logged, and the UID is still returned, so the next start
                // generates it again.
                DAT_Global.Log.LogWrite("Failed to save UID to Registry: " + ex.Message);
            }

            return generatedUID;
        }

        /// <summary>
        /// Refreshes the user Lang folder, records every language it finds and merges the
        /// dictionary that matches the current culture into dict. Lang/Dictionary.xml is the
        /// fallback, and two keys get built-in defaults. StdFolder must end with a separator.
        /// </summary>
        public void SetLanguageDictionary(ResourceDictionary dict)
        {
            UpdateUserFolders(DAT_Global.StdFolder);

            var langFolder = new DirectoryInfo(DAT_Global.StdFolder + @"Lang\");

            ResourceDictionary resourceDictionary = new ResourceDictionary();

            // Both collections are cleared so that repeated calls do not stack duplicate languages
            // or dictionaries.
            DAT_Global.availableLang.Clear();
            dict.MergedDictionaries.Clear();

            foreach (var info in langFolder.GetFiles(@"*.xaml", SearchOption.AllDirectories))
            {
                if (!info.Name.Contains("Setting.xml"))
                {
                    var serialize = new ENG_Serialization();
                    string Xaml = String.Empty;
                    using (FileStream fs = new FileStream(info.FullName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                    {
                        using (StreamReader reader = new StreamReader(fs))
                        {
                            Xaml = reader.ReadToEnd();
                        }
                    }

                    // Only files whose text contains the marker are considered, and the file's
                    // name plays no part.
                    if (Xaml.Contains("Dictionary.xml"))
                    {
                        // The offset 14 is the length of "Dictionary.xml", so name holds the text
                        // that follows the marker. For example, "Dictionary.xml_it')" yields
                        // "_it')", and "_it" is added to availableLang. If "')" is missing,
                        // IndexOf returns -1 and Substring throws.
                        string name = Xaml.Substring(Xaml.IndexOf("Dictionary.xml") + 14);
                        DAT_Global.availableLang.Add(name.Substring(0, name.IndexOf("')")));

                        // CurrentCulture.ToString gives a name such as "it-IT", so a match needs
                        // that exact text between two dots after the marker.
                        if (name.Contains("." + Thread.CurrentThread.CurrentCulture.ToString() + "."))
                        {
                            resourceDictionary = (ResourceDictionary)XamlReader.Parse(Xaml);
                            dict.MergedDictionaries.Add(resourceDictionary);
                        }
                    }


                }
            }

            // When no file matched, the fallback file is loaded. If it is missing, FileStream
            // throws out of this method.
            if (dict.MergedDictionaries.Count == 0)
            {

                using (FileStream fs = new FileStream(DAT_Global.StdFolder + "Lang/Dictionary.xml", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
                {
                    resourceDictionary = (ResourceDictionary)XamlReader.Load(fs);
                    dict.MergedDictionaries.Add(resourceDictionary);
                }

            }

            // Only the two-letter language code chooses the built-in default text.
            var languageString = Thread.CurrentThread.CurrentCulture.TwoLetterISOLanguageName.ToLowerInvariant();


            // solo se il dizionario non contiene la chiave si usa il testo predefinito
            if (!dict.Contains("txtRace"))
                dict["txtRace"] = languageString switch
                {
                    "it" => "Gara",
                    "es" => "Gara",
                    "fr" => "Fr_txtRace",
                    "de" => "Ge_txtRace",
                    _ => "Race"
                };


            // This default applies only when none of the merged dictionaries supplies the key, and
            // it uses the same language selection as txtRace.
            if (!dict.Contains("txtCircuit"))
                dict["txtCircuit"] = languageString switch
                {
                    "it" => "Circuito",
                    "es" => "Circuito",
                    "fr" => "Fr_txtCircuit",
                    "de" => "Ge_txtCircuit",
                    _ => "Circuit"
                };

        }


        /// <summary>
        /// Appends one "Name - Culture" entry per installed voice to the caller's list, without
        /// clearing it first.
        /// </summary>
        public void Syntet(List<string> AvailableVoice)
        {
            using SpeechSynthesizer syntetVoice = new SpeechSynthesizer();

            var avVoice = syntetVoice.GetInstalledVoices();

            foreach (var voice in avVoice)
            {
                var info = voice.VoiceInfo;
                AvailableVoice.Add(info.Name + " - " + info.Culture);
            }
        }


        /// <summary>
        /// Returns true only if every library call in the chain returns 0. Each later step runs
        /// only while retVal is still 0, and the first nonzero code ends in false. The handle is
        /// stored in DAT_Global.CurrentSetting, so the settings must already be loaded.
        /// </summary>
        public bool ConnectEzLap()
        {
            uint retNumDevices = default;
            int retVal = default;


            ushort customVID = 0x86B9;
            ushort customPID = 0x10C4;
            string mySerial = "";


            // The buffer capacity is 260 and is passed to HidUart_GetString as the output buffer.
            StringBuilder serial = new StringBuilder(mySerial, 260);

            // The same customPID and customVID arguments are passed in this order to every lookup
            // and open call below.
            var r = SLABHIDTOUART.HidUart_GetNumDevices(ref retNumDevices, customPID, customVID) == 0;

            if (r)
            {
                IntPtr val = IntPtr.Zero;

                for (uint i = default; i < retNumDevices; i++)
                {
                    if (SLABHIDTOUART.HidUart_GetString(i, customPID, customVID, serial, 4) == 0)
                    {
                        // The device number passed to HidUart_Open is the loop index. Each
                        // success overwrites the stored handle.
                        retVal = SLABHIDTOUART.HidUart_Open(ref val, i, customPID, customVID);
                        DAT_Global.CurrentSetting.EzLapPtr = val;

                    }
                }

                // A failed open ends here with false before any configuration step.
                if (retVal != 0)
                    return false;
            }

            if (retVal == 0)
            {
                byte partNumber = 0;
                byte version = 0;
                retVal = SLABHIDTOUART.HidUart_GetPartNumber(DAT_Global.CurrentSetting.EzLapPtr, ref partNumber, ref version);
            }

            if (retVal == 0)
                retVal = SLABHIDTOUART.HidUart_SetUartConfig(DAT_Global.CurrentSetting.EzLapPtr, 38400, 3, 0, 1, 0);

            if (retVal == 0)
                retVal = SLABHIDTOUART.HidUart_SetTimeouts(DAT_Global.CurrentSetting.EzLapPtr, 1, 2000);

            if (retVal == 0)
                return true;

            return false;

        }

    }
}
