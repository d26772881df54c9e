/*
 * Reads text files and moves objects to and from XML with XmlSerializer. SaveXML first copies any
 * existing file, then writes plain indented UTF-8 XML. LoadXML reads a file, decrypts it through
 * ENG_Cripto when its header says so, and deserializes it. After deserialization,
 * SyncLegacyCorrections is called on every loaded driver.
 */
using System;
using System.Collections.Generic;
using System.IO;

using System.Windows;
using System.Xml;
using System.Xml.Serialization;
using System.IO.Ports;
using System.Text;

namespace NORRELIX
{
   
    public class ENG_Serialization
    {
        /// <summary>
        /// Returns the file's text split on '\r'; if reading fails, an error box is shown and the
        /// result is a single empty string.
        /// </summary>
        public List<string> GetCSVfromObject(string path)
        {
            List<string> Lines = new List<string>();
            string csvRead = string.Empty;

            try
            {
                using (StreamReader sr = new StreamReader(path))
                {
                    csvRead = sr.ReadToEnd();
                }

            }
            catch (Exception e) { e.ToString(); System.Windows.MessageBox.Show(e.ToString(), it.rr.aj(), MessageBoxButton.OK, MessageBoxImage.Error); }
            char[] words = { '\r' };
            string[] records = csvRead.Split(words);

            foreach (string tagLine in records)
            {
                Lines.Add(tagLine.Trim());
            }
            return Lines;


        }

        /// <summary>
        /// Always returns true; exceptions from copying or writing reach the caller. The copy
        /// overwrites any earlier one.
        /// </summary>
        public bool SaveXML<T>(string filePath, T Data)
        {
            // Cria backup se já existir
            if (File.Exists(filePath))
                File.Copy(filePath, filePath + it.rr.Q(), true);

            // 1. Serializa o objeto em XML (sem criptografia)
            string rawXml = SerializeToXml(Data);

            // 2. Salva direto no arquivo (texto puro)
            File.WriteAllText(filePath, rawXml, Encoding.UTF8);

            return true;
        }

        public T LoadXML<T>(string filename)
        {
            ENG_Cripto cript = new ENG_Cripto();

            // The header is the text before the first occurrence of the string from it.rr.F();
            // when that string is absent, IndexOf returns -1 and Substring throws.
            string text = File.ReadAllText(filename, Encoding.UTF8);

            // Detecta cabeçalho de arquivo criptografado
            string header = text.Substring(0, text.IndexOf(it.rr.F()));

            // Only when the header contains the tested string is the rest read as base64 and
            // AES-decrypted with a key from AesKeyFromString and cript.secretkey.
            if (header.Contains(it.rr.bP()))
            {
                string base64 = text.Substring(header.Length);
                byte[] encrypted = cript.KeyFromBase64(base64);

                // Descriptografa
                text = cript.DecryptStringFromBytes_Aes(
                    encrypted,
                    cript.AesKeyFromString(it.rr.bp()),
                    cript.secretkey
                );
            }

            // Desserializa o XML
            return DeserializeFromXml<T>(text);
        }






        /// <summary>
        /// Because the XmlWriter writes into a StringWriter, the Encoding setting does not choose
        /// the text's encoding; the result passes through one Replace before SaveXML writes it as
        /// UTF-8.
        /// </summary>
        public string SerializeToXml<T>(T obj)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            var settings = new XmlWriterSettings
            {
                Indent = true,
                IndentChars = it.rr.bQ(),
                Encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
                OmitXmlDeclaration = false
            };

            using (StringWriter sw = new StringWriter())
            using (XmlWriter xw = XmlWriter.Create(sw, settings))
            {
                serializer.Serialize(xw, obj!);
                return sw.ToString().Replace(it.rr.bq(),it.rr.bR());
            }
        }



        /// <summary>
        /// Skips comments and insignificant whitespace. After deserializing, SyncLegacyCorrections
        /// runs for a driver list, a single driver, or a DAT_Race's non-null Driver_Data; other
        /// types are returned unchanged.
        /// </summary>
        public T DeserializeFromXml<T>(string xml)
        {
            XmlSerializer serializer = new XmlSerializer(typeof(T));

            var settings = new XmlReaderSettings
            {
                IgnoreComments = true,
                IgnoreWhitespace = true
                // NÃO usar: CheckCharacters = false
            };

            using (StringReader sr = new StringReader(xml))
            using (XmlReader xr = XmlReader.Create(sr, settings))
            {
                T deserialized = (T)serializer.Deserialize(xr);

                // aplicar sync após a deserialização
          if (deserialized is List<DAT_Driver_in_Race> drivers)
                {
                    foreach (var d in drivers)
                        d.SyncLegacyCorrections();
                }
                else if (deserialized is DAT_Driver_in_Race drv)
                {
                    drv.SyncLegacyCorrections();
                }
                else if (deserialized is DAT_Race race && race.Driver_Data != null)
                {
                    foreach (var d in race.Driver_Data)
                        d.SyncLegacyCorrections();
                }

                return deserialized;
            }
        }

    

    }
}
