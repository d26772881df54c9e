/*
 * Translates one finished text line from a timing device into the shared rxData result. Prefixes
 * are tried in a fixed order and the first match wins. Race-control lines change RxState only on
 * the port with ComVectorIndex 0, while still setting RxMessage. Lap, penalty, refill, reaction
 * and configuration lines set the state on every port.
 */
using System;
using ia;

namespace NORRELIX
{
    public class NORRELIX_interface
    {
		/// <summary>
		/// RxState is not reset at the start of a call, so a race-control line on a secondary port
		/// leaves the previous state.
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

            rxData.Ds300List = new System.Collections.Generic.List<int[]>();
        }

        /// <summary>
        /// Returns the input text, or an error-prefixed copy when a time, lap, refill or reaction
        /// field fails to parse.
        /// </summary>
        public string RxTranslate(string rxString, int ModuleFirstLane,int ComVectorIndex)
        {
            rxData.RxLane = 1;
            string errMessage = rxString;
            if (rxString.StartsWith(qr.BF()))
            {
				if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.READY; }
                rxData.RxMessage = qr.av();
            }
            else if (rxString.StartsWith(qr.Bf()))
            {
				if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.GO; }
				rxData.RxMessage = qr.aP();
            }
            else if (rxString.StartsWith(qr.BG()))
            {
				if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.COUNTDOWN; }
				// The countdown value is the single trimmed character seven positions after the
				// last occurrence of the prefix.
				rxData.RxMessage = rxString.Substring(rxString.LastIndexOf(qr.BG()) + 7, 1).Trim();
            }
            else if (rxString.StartsWith(qr.aW()))
            {
				if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.TIME; }
				try
                {
                    // The first ';' field, with the prefix removed, is a seconds count; 90 becomes
                    // today at 00:01:30.
                    string[] tmpChar = rxString.Split(';');
                    tmpChar[0] = tmpChar[0].Replace(qr.aW(), string.Empty);
                    TimeSpan tst = TimeSpan.FromSeconds(Convert.ToInt16(tmpChar[0]));
                    rxData.RxTime = DateTime.Parse(tst.ToString());
                }
                catch
                {
                    Console.WriteLine(qr.aw());
                    errMessage = qr.aX() + rxString;
                }
            }
            else if (rxString.StartsWith(qr.ax()))
            {
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.END;
                }
                rxData.RxMessage = qr.ap();
            }
            else if (rxString.StartsWith(qr.aY()))
            {
				if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.FLAG; }
				rxData.RxMessage = qr.ay();
            }
            else if (rxString.StartsWith(qr.aZ()))
            {
				if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.PAUSE; }
				rxData.RxMessage = qr.aQ();
            }
            else if (rxString.StartsWith(qr.az()))
            {
				if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.ABORT; }
				rxData.RxMessage = qr.aR();
            }
            else if (rxString.StartsWith(qr.Ba()))
            {
				if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.ENDPAUSE; }
				rxData.RxMessage = qr.aq();
            }
            else if (rxString.StartsWith(qr.BB()))
            {
                string[] tmpChar = rxString.Split('-');
                // TryParse keeps a non-numeric lane from throwing. Such lines, or ones without
                // exactly three '-' parts, end in NONE with lane 0. Lane 2 with ModuleFirstLane 4
                // gives 6.
                if (tmpChar.Length == 3 && short.TryParse(tmpChar[1], out short penaltyLane))
                {
                    rxData.RxState = Datatransporter.RxStates.PENALTY;
                    rxData.RxLane = penaltyLane + ModuleFirstLane;
                    rxData.RxMessage = tmpChar[2].Trim();
                }
                else
                {
                    rxData.RxState = Datatransporter.RxStates.NONE;
                    rxData.RxLane = 0;
                    rxData.RxMessage = qr.Bb();
                }
            }
            else if (rxString.StartsWith(qr.Bg()))
            {
                // LAPS is set before parsing, so a bad field still reports LAPS with the fields
                // parsed before the failure.
                rxData.RxState = Datatransporter.RxStates.LAPS;
                try
                {
                    // Fields are: the lane after the prefix, the lap count, a best-lap marker
                    // compared with a fixed string, and a date/time string.
                    string[] tmpChar = rxString.Split(';');
                    rxData.RxLane = Convert.ToInt16(tmpChar[0].Replace(qr.Bg(), string.Empty)) + ModuleFirstLane;
                    rxData.RxLaps = Convert.ToInt16(tmpChar[1]);
                    rxData.RxBest = tmpChar[2] == qr.BH();
                    rxData.RxTime = Convert.ToDateTime(tmpChar[3]);
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString() + qr.al() + rxString);
                    errMessage = qr.Bc() + rxString;
                }
            }
            else if (rxString.StartsWith(qr.BD()))
            {
                rxData.RxState = Datatransporter.RxStates.REFILL;
                try
                {
                    string[] tmpChar = rxString.Split(';');
                    tmpChar[0] = tmpChar[0].Replace(qr.BD(), string.Empty);
                    rxData.RxLane = (Convert.ToInt16(tmpChar[0])) + ModuleFirstLane;
                    // Field 1 holds a two-digit lap count at positions 0–1 and three characters at
                    // 3–5; "05 ABC" gives 5 laps and message ABC.
                    rxData.RxLaps = Convert.ToInt16(tmpChar[1].Substring(0, 2));
                    rxData.RxBest = false;
                    rxData.RxMessage = tmpChar[1].Substring(3, 3);
                    rxData.RxTime = new DateTime(0);
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString() + qr.al() + rxString);
                    errMessage = qr.Bc() + rxString;
                }
            }
            else if (rxString.StartsWith(qr.Bd()))
            {
                rxData.RxState = Datatransporter.RxStates.REACTION;
                try
                {
                    string[] tmpChar = rxString.Split(';');
                    tmpChar[0] = tmpChar[0].Replace(qr.Bd(), string.Empty);
                    rxData.RxLane = (Convert.ToInt16(tmpChar[0])) + ModuleFirstLane;
                    rxData.RxTime = Convert.ToDateTime(tmpChar[1]);
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString() + qr.al() + rxString);
                    errMessage = qr.BE() + rxString;
                }
            }
            else if (rxString.StartsWith(qr.Be()))
            {
                rxData.RxState = Datatransporter.RxStates.CFG;
                rxData.RxLane = 1;
                rxData.RxLaps = 1;
                rxData.RxBest = false;
                // The configuration text is everything after the first seven characters.
                rxData.RxMessage = rxString.Substring(7);
                rxData.RxTime = new DateTime(0);
            }
            else
            {
                rxData.RxState = Datatransporter.RxStates.NONE;
                rxData.RxLane = 1;
                rxData.RxLaps = 1;
                rxData.RxBest = false;

                rxData.RxMessage = rxString;
                rxData.RxTime = new DateTime(0);
            }

			// On port 0, NONE is returned with the raw text still in RxMessage.
			if(rxData.RxState == Datatransporter.RxStates.NONE && ComVectorIndex != 0)
			{
				rxData.RxState = Datatransporter.RxStates.SKIP;
				rxData.RxMessage = qr.aS();
			}
	
			return errMessage;
        }
    }
}
