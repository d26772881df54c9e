/*
 * Reads a text file into trimmed rows and saves or loads objects as XML through XmlSerializer.
 * SaveXML backs up any existing target and then writes the output of SerializeToXml as UTF-8.
 * LoadXML reads the file, decrypts it through ENG_Cripto when its header carries a marker, and
 * passes the text to DeserializeFromXml. Deserialization also runs SyncLegacyCorrections on each
 * driver record it can reach, so callers get adjusted driver data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Xml;
using System.Xml.Serialization;


namespace NORRELIX
{
    public class ENG_Serialization
    {
        /// <summary>
        /// Importa le righe di un file .csv.
        /// </summary>
        /// <param name="path">Url del file da cui importare i dati.</param>
        /// <returns>Lista delle righe del file.</returns>
        public List<string> GetCSVfromObject(String path)
        {
            List<String> orderedListofRows = new List<String>();
            
            // If reading fails, the error is shown in a message box and text stays empty, so the
            // method returns a list holding one empty string instead of throwing.
            string text = string.Empty;
            try
            {
                using (StreamReader reader = new StreamReader(path))
                {
                    text = reader.ReadToEnd();
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(ex.ToString(), "NORRELIX", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
            }

            // Rows are split on carriage return and then trimmed, which handles Windows line ends:
            // "a\r\nb\r\n" splits into "a", "\nb" and "", and the result is "a", "b", "". A file
            // that uses only "\n" stays a single row.
            string[] AllRows = text.Split('\r');
             

            foreach (String singleRow in AllRows)
            {
                orderedListofRows.Add(singleRow.Trim());
            }

            return orderedListofRows;
        }
       
        
        /// <summary>
        /// Salvataggio di oggetti in un file Xml, con copia di backup del file esistente.
        /// </summary>
        /// <typeparam name="T">Tipo dell'oggetto da salvare.</typeparam>
        /// <param name="filePath">file da salvare.</param>
        /// <param name="Data">Oggetto da salvare.</param>
        /// <returns>true a salvataggio avvenuto.</returns>
        public bool SaveXML<T>(string filePath, T Data)
        {
            // The backup overwrites any earlier .bkp file, so only the copy made before the latest
            // save is kept.
            if (File.Exists(filePath))
            {
                File.Copy(filePath, filePath + ".bkp", true);
            }

            // Exceptions from serialization or from the write reach the caller, so true is
            // returned only when both succeed.
            string xmldata = SerializeToXml(Data);

            File.WriteAllText(filePath, xmldata, Encoding.UTF8);

            return true;
        }
        

        /// <summary>
        /// The text up to the first '&gt;' is taken as a header, so the file must contain a '&gt;';
        /// otherwise IndexOf gives -1 and Substring throws.
        /// </summary>
        public T LoadXML<T>(string filename)
        {
            ENG_Cripto _eng_Cripto = new ENG_Cripto();

            string xmldata = File.ReadAllText(filename, Encoding.UTF8);
            String AESHead = xmldata.Substring(0, xmldata.IndexOf(">"));
            // When the header holds the marker text, the rest of the file from that '>' onward
            // goes to ENG_Cripto with the key built from DAT_Global.strAES and its secretkey. The
            // decrypted text then replaces xmldata. Without the marker, the file is parsed as
            // plain XML.
            if (AESHead.Contains("CheatEngine"))
            {
                string xmldata2 = xmldata.Substring(AESHead.Length);
                byte[] key_DAT = _eng_Cripto.KeyFromBase64(xmldata2);
                xmldata = _eng_Cripto.DecryptStringFromBytes_Aes(key_DAT, _eng_Cripto.AesKeyFromString(Engine_NORRELIX.Model.DAT_Global.strAES), _eng_Cripto.secretkey);

            }
            return DeserializeFromXml<T>(xmldata);
        }

        #region XML
        /// <summary>
        /// Serializza un oggetto classe T in una stringa XML
        /// </summary>
        /// <typeparam name="T">Oggetto da serializzare</typeparam>
        /// <param name="obj">Valori oggetto da serializzare</param>
        /// <returns>file serializzato in stringa Xml</returns>
        public String SerializeToXml<T>(T obj)
        {
            // Output is tab-indented and keeps the XML declaration. Writing through
            // Utf8StringWriter makes that declaration name utf-8 rather than the utf-16 of a plain
            // StringWriter.
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            XmlWriterSettings settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = "\t",
                Encoding = new UTF8Encoding(false),
                OmitXmlDeclaration = false,
            };

            using (StringWriter stringWriter = new Utf8StringWriter())
            {
                using (System.Xml.XmlWriter xmlWriter = System.Xml.XmlWriter.Create(stringWriter, settings))
                {
                    serializer.Serialize(xmlWriter, obj);
                    // Removes the xsd and xsi namespace declarations that XmlSerializer adds to
                    // the root element, but only when they appear in exactly this order and
                    // spacing.
                    return stringWriter.ToString().Replace("xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "");
                }
            }
        }
        /// <summary>
        /// Funzione di deserializzazione dati acquisiti in formato Xml
        /// </summary>
        /// <typeparam name="T">Oggetto da ottenere</typeparam>
        /// <param name="xml">stringa da deserializzare in T</param>
        /// <returns>Oggetto T</returns>
        public T DeserializeFromXml<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));
            XmlReaderSettings settings = new XmlReaderSettings { IgnoreComments = true, IgnoreWhitespace = true };
            using (StringReader stringReader = new StringReader(xml))
            {
                using (XmlReader xmlReader = XmlReader.Create(stringReader, settings))
                {
                    T obj = (T)serializer.Deserialize(xmlReader);
                    // Driver records are passed through SyncLegacyCorrections whether T is a
                    // driver list, a single driver or a race. A race whose Driver_Data is null,
                    // and any other type, is returned unchanged.
                    if (obj is List<DAT_Driver_in_Race> drivers)
                    {
                        foreach (DAT_Driver_in_Race dr in drivers)
                        {
                            dr.SyncLegacyCorrections();
                        }
                    }
                    else if (obj is DAT_Driver_in_Race singleDriver)
                    {
                        singleDriver.SyncLegacyCorrections();
                    }
                    else if (obj is DAT_Race race && race.Driver_Data != null)
                    {
                        foreach (DAT_Driver_in_Race dr in race.Driver_Data)
                        {
                            dr.SyncLegacyCorrections();
                        }
                    }
                    return obj;
                }
            }
        }
        #endregion

        /// <summary>
        /// XmlWriter takes the encoding it writes into the declaration from this property, which
        /// here returns UTF-8 without a byte-order mark.
        /// </summary>
        private sealed class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding
            {
                get { return new UTF8Encoding(false); }
            }
        }
    }
}
