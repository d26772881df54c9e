/*
 * Turns a line-oriented text feed from a timing device into updates of the shared rxData object.
 * Dataread collects bytes from a DataReader into a list owned by the caller until a CR LF pair
 * ends a line. The caller then passes the finished bytes to RxTranslate. RxTranslate picks the
 * first matching prefix, fills rxData and returns the raw text or an error-prefixed copy. Each
 * branch writes only some fields, so values such as RxLaps carry over from earlier lines until
 * Init or a later branch sets them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Windows.Storage.Streams;
using System.Text;
using ia;

namespace NORRELIX
{
    public class BART_interface
    {
        /// <summary>
        /// Single result object that RxTranslate updates in place, so it holds the outcome of the
        /// latest line only.
        /// </summary>
        public Datatransporter rxData = new Datatransporter();

        public void Init()
        {
            rxData.RxState = Datatransporter.RxStates.NONE;
            rxData.RxMessage = string.Empty;
            rxData.RxLaps = 0;
            rxData.RxLane = 1;
            rxData.RxBest = false;
            rxData.RxTime = DateTime.MinValue;

            rxData.Ds300List = new List<int[]>();
        }

        /// <summary>
        /// Returns true as soon as a CR (13) followed by LF (10) has been appended, leaving any
        /// later bytes in the reader for the next call. Command is never cleared here, so a partial
        /// line stays in it across calls.
        /// </summary>
        public bool Dataread(DataReader reader, List<int> Command)
        {
            try
            {
                if (reader == null) { return false; }
                // Seeding from the last stored byte lets a CR at the end of one read and an LF at
                // the start of the next still count as a line end.
                byte prevChar = 0;
                if (Command.Count > 0)
                {
                    prevChar = (byte)Command.Last();
                }
                while (reader.UnconsumedBufferLength > 0)
                {
                    var c = reader.ReadByte();
                    Command.Add(c);
                    if (prevChar == 13 && c == 10) { return true; }
                    prevChar = c;
                }
                return false;
            }
            catch (Exception ex)
            {
                Console.WriteLine(qr.au() + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Each int is cut to its low byte before UTF-8 decoding. Prefixes are tested top to bottom
        /// and the first match wins, so reordering them changes which branch handles a line that
        /// matches more than one.
        /// </summary>
        public string RxTranslate(int[] Command, int ModuleFirstLane)
        {
            string message = Encoding.UTF8.GetString(Command.Select(i => (byte)i).ToArray());
            rxData.RxLane = 1;
            rxData.RxState = Datatransporter.RxStates.NONE;
            string errMessage = message;
            if (message.StartsWith(qr.aV()))
            {
                rxData.RxState = Datatransporter.RxStates.READY;
                rxData.RxMessage = qr.av();
            }
            else if (message.StartsWith(qr.aW()))
            {
                rxData.RxState = Datatransporter.RxStates.TIME;
                try
                {
                    // The first ';' field, with the prefix removed, is a seconds count: 90 gives
                    // 00:01:30, which DateTime.Parse turns into today at 00:01:30. State is set
                    // before parsing, so a bad number still reports TIME with the old RxTime.
                    string[] tmpChar = message.Split(';');
                    tmpChar[0] = tmpChar[0].Replace(qr.aW(), string.Empty);
                    TimeSpan tst = TimeSpan.FromSeconds(Convert.ToInt16(tmpChar[0]));
                    rxData.RxTime = DateTime.Parse(tst.ToString());
                }
                catch
                {
                    Console.WriteLine(qr.aw());
                    errMessage = qr.aX() + message;
                }
            }
            else if (message.StartsWith(qr.ax()))
            {
                rxData.RxState = Datatransporter.RxStates.END;
                rxData.RxMessage = qr.ap();
            }
            else if (message.StartsWith(qr.aY()))
            {
                rxData.RxState = Datatransporter.RxStates.FLAG;
                rxData.RxMessage = qr.ay();
            }
            else if (message.StartsWith(qr.aZ()))
            {
                rxData.RxState = Datatransporter.RxStates.PAUSE;
                rxData.RxMessage = qr.aQ();
            }
            else if (message.StartsWith(qr.az()))
            {
                rxData.RxState = Datatransporter.RxStates.ABORT;
                rxData.RxMessage = qr.aR();
            }
            else if (message.StartsWith(qr.BA()))
            {
                rxData.RxState = Datatransporter.RxStates.ABORT;
                rxData.RxMessage = qr.aR();
            }
            else if (message.StartsWith(qr.Ba()))
            {
                rxData.RxState = Datatransporter.RxStates.ENDPAUSE;
                rxData.RxMessage = qr.aq();
            }
            else if (message.StartsWith(qr.BB()))
            {
                // Needs exactly three '-' parts. The middle part is a module-relative lane: 2 with
                // ModuleFirstLane 4 gives lane 6.
                string[] tmpChar = message.Split('-');
                if (tmpChar.Length == 3)
                {
                    rxData.RxState = Datatransporter.RxStates.PENALTY;
                    rxData.RxLane = Convert.ToInt16(tmpChar[1]) + ModuleFirstLane;
                    rxData.RxMessage = tmpChar[2].Trim();
                }
                else
                {
                    rxData.RxState = Datatransporter.RxStates.NONE;
                    rxData.RxLane = 0;
                    rxData.RxMessage = qr.Bb();
                }
            }
            else if (message.StartsWith(qr.BC()))
            {
                try
                {
                    // Comma fields 3, 4 and 5 are lane, lap count and lap time in milliseconds, so
                    // 83456 becomes today at 00:01:23.456. LAPS is set only after every field
                    // parses, so a failure ends as SKIP.
                    string[] tmpChar = message.Split(',');
                    rxData.RxLane = Convert.ToInt16(tmpChar[3]) + ModuleFirstLane;
                    rxData.RxLaps = Convert.ToInt16(tmpChar[4]);
                    rxData.RxBest = false;
                    TimeSpan tst1 = TimeSpan.FromMilliseconds(Convert.ToInt64(tmpChar[5]));
                    rxData.RxTime = DateTime.Parse(tst1.ToString());
                    rxData.RxState = Datatransporter.RxStates.LAPS;
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString() + qr.al() + message);
                    errMessage = qr.Bc() + message;
                }
            }
            else if (message.StartsWith(qr.BD()))
            {
                rxData.RxState = Datatransporter.RxStates.REFILL;
                try
                {
                    string[] tmpChar = message.Split(';');
                    tmpChar[0] = tmpChar[0].Replace(qr.BD(), string.Empty);
                    // Field 1 holds a two-digit lap count at positions 0–1 and three characters at
                    // 3–5, so "05 ABC" gives 5 laps and message ABC.
                    rxData.RxLane = (Convert.ToInt16(tmpChar[0])) + ModuleFirstLane;
                    rxData.RxLaps = Convert.ToInt16(tmpChar[1].Substring(0, 2));
                    rxData.RxBest = false;
                    rxData.RxMessage = tmpChar[1].Substring(3, 3);
                    rxData.RxTime = new DateTime(0);
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString() + qr.al() + message);
                    errMessage = qr.Bc() + message;
                }
            }
            else if (message.StartsWith(qr.Bd()))
            {
                rxData.RxState = Datatransporter.RxStates.REACTION;
                try
                {
                    string[] tmpChar = message.Split(';');
                    tmpChar[0] = tmpChar[0].Replace(qr.Bd(), string.Empty);
                    rxData.RxLane = (Convert.ToInt16(tmpChar[0])) + ModuleFirstLane;
                    rxData.RxTime = Convert.ToDateTime(tmpChar[1]);
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString() + qr.al() + message);
                    errMessage = qr.BE() + message;
                }
            }
            else if (message.StartsWith(qr.Be()))
            {
                rxData.RxState = Datatransporter.RxStates.CFG;
                rxData.RxLane = 1;
                rxData.RxLaps = 1;
                rxData.RxBest = false;
                rxData.RxMessage = message.Substring(7);
                rxData.RxTime = new DateTime(0);
            }
            else
            {
                rxData.RxState = Datatransporter.RxStates.NONE;
                rxData.RxLane = 1;
                rxData.RxLaps = 1;
                rxData.RxBest = false;

                rxData.RxMessage = message;
                rxData.RxTime = new DateTime(0);
            }

            // Any line still in NONE is reported as SKIP, so this method never returns NONE. That
            // covers the fallback branch and a failed penalty or lap parse.
            if (rxData.RxState == Datatransporter.RxStates.NONE)
            {
                rxData.RxState = Datatransporter.RxStates.SKIP;
                rxData.RxMessage = qr.aS();
            }

            // On success this is the raw text; it carries an error prefix when a time, lap, refill
            // or reaction field failed to parse.
            return errMessage;
        }
    }
}
