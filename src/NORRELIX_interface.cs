/*
 * Parses one text message from a race timing controller per call into the shared rxData object and
 * returns the text to log. RxTranslate picks a branch by the message's leading prefix, with the
 * first match winning. That branch fills the state, lane, laps, best flag, message and time it
 * carries; fields a branch leaves alone keep their values from earlier calls. Call Init once
 * before the first message so rxData starts from known values, and read rxData after each call,
 * before the next call overwrites it.
 */
using System;
using System.Collections.Generic;

namespace NORRELIX
{
    public class NORRELIX_interface
    {
        /// <summary>
        /// Single instance shared by every call, so it holds the result of the latest message only.
        /// </summary>
        public Datatransporter rxData = new Datatransporter();

        /// <summary>
        /// Sets starting values only. RxTranslate never calls it, so a value set here survives
        /// until some message branch overwrites it.
        /// </summary>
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
        /// Returns the input unchanged unless a numeric field fails to parse; then it returns the
        /// input with a marker prefix from it.rr. ModuleFirstLane is added to every lane number
        /// read from a message. Only a ComVectorIndex of zero lets the race-wide messages change
        /// RxState; for other indexes those messages leave RxState as it was.
        /// </summary>
        public string RxTranslate(string rxString, int ModuleFirstLane, int ComVectorIndex)
        {
            string rxlogStr = rxString;

            // Lane resets to 1 on every call, so branches that parse no lane report lane 1.
            rxData.RxLane = 1;

            if (rxString.StartsWith(it.rr.cC()))
            {
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.READY;
                }

                rxData.RxMessage = it.rr.Cm();
            }
            else if (rxString.StartsWith(it.rr.cc()))
            {
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.GO;
                }

                rxData.RxMessage = it.rr.CZ();
            }
            else if (rxString.StartsWith(it.rr.cD()))
            {
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.COUNTDOWN;
                }

                // Takes the single character seven places after the start of the prefix's last
                // occurrence. This branch has no try, so a string too short for that index throws
                // to the caller.
                rxData.RxMessage = rxString.Substring(rxString.LastIndexOf(it.rr.cD()) + 7, 1).Trim();
            }
            else if (rxString.StartsWith(it.rr.CN()))
            {
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.TIME;
                }

                try
                {
                    // Reads the first ';'-separated field, minus the prefix, as whole seconds into
                    // Int16. For example, "90" becomes 00:01:30, and DateTime.Parse of that text
                    // gives today's date at that time of day. Non-numeric text or values beyond
                    // Int16 range land in the catch and leave RxTime as it was.
                    TimeSpan ts = TimeSpan.FromSeconds(Convert.ToInt16(rxString.Split(';')[0].Replace(it.rr.CN(), string.Empty)));
                    rxData.RxTime = DateTime.Parse(ts.ToString());
                }
                catch
                {
                    Console.WriteLine(it.rr.Cn());
                    rxlogStr = it.rr.CO() + rxString;
                }
            }
            else if (rxString.StartsWith(it.rr.Co()))
            {
                // Both port kinds set the message; only index zero changes the state.
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.END;
                }

                rxData.RxMessage = it.rr.CP();
            }
            else if (rxString.StartsWith(it.rr.Cp()))
            {
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.FLAG;
                }

                rxData.RxMessage = it.rr.CQ();
            }
            else if (rxString.StartsWith(it.rr.Cq()))
            {
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.PAUSE;
                }

                rxData.RxMessage = it.rr.CR();
            }
            else if (rxString.StartsWith(it.rr.Cr()))
            {
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.ABORT;
                }

                rxData.RxMessage = it.rr.CS();
            }
            else if (rxString.StartsWith(it.rr.CT()))
            {
                if (ComVectorIndex == 0)
                {
                    rxData.RxState = Datatransporter.RxStates.ENDPAUSE;
                }

                rxData.RxMessage = it.rr.Ct();
            }
            else if (rxString.StartsWith(it.rr.CU()))
            {
                // Splitting on '-' must give exactly three parts, the middle one being the
                // module-relative lane. For example, "2" with ModuleFirstLane 4 gives lane 6.
                // Unlike the branches above, PENALTY is set for any ComVectorIndex. A non-numeric
                // lane is a malformed penalty.
                string[] ret = rxString.Split('-');
                if (ret.Length == 3 && short.TryParse(ret[1], out short penaltyLane))
                {
                    rxData.RxState = Datatransporter.RxStates.PENALTY;
                    rxData.RxLane = penaltyLane + ModuleFirstLane;
                    rxData.RxMessage = ret[2].Trim();
                }
                else
                {
                    // A malformed penalty gives lane 0 and NONE, which the check at the end turns
                    // into SKIP for non-zero indexes.
                    rxData.RxState = Datatransporter.RxStates.NONE;
                    rxData.RxLane = 0;
                    rxData.RxMessage = it.rr.Cu();
                }
            }
            else if (rxString.StartsWith(it.rr.cd()))
            {
                // The state is set before parsing. A failure part way still reports LAPS, with
                // whichever fields were assigned before the bad one; the rest keep their earlier
                // values.
                rxData.RxState = Datatransporter.RxStates.LAPS;
                try
                {
                    // Fields in order: prefix plus lane, lap count, a marker compared against
                    // it.rr.cE(), then a time that Convert.ToDateTime must parse.
                    string[] ret = rxString.Split(';');
                    rxData.RxLane = Convert.ToInt16(ret[0].Replace(it.rr.cd(), string.Empty)) + ModuleFirstLane;
                    rxData.RxLaps = Convert.ToInt16(ret[1]);
                    rxData.RxBest = ret[2] == it.rr.cE();
                    rxData.RxTime = Convert.ToDateTime(ret[3]);
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString() + it.rr.BL() + rxString);
                    rxlogStr = it.rr.Cv() + rxString;
                }
            }
            else if (rxString.StartsWith(it.rr.CW()))
            {
                rxData.RxState = Datatransporter.RxStates.REFILL;
                try
                {
                    string[] ret = rxString.Split(';');
                    rxData.RxLane = Convert.ToInt16(ret[0].Replace(it.rr.CW(), string.Empty)) + ModuleFirstLane;
                    // The second field gives laps from its first two characters and the message
                    // from characters 3 to 5, skipping index 2. For example, "05xABC" gives 5 laps
                    // and "ABC".
                    rxData.RxLaps = Convert.ToInt16(ret[1].Substring(0, 2));
                    rxData.RxBest = false;
                    rxData.RxMessage = ret[1].Substring(3, 3);
                    rxData.RxTime = new DateTime();
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString() + it.rr.BL() + rxString);
                    rxlogStr = it.rr.Cv() + rxString;
                }
            }
            else if (rxString.StartsWith(it.rr.Cw()))
            {
                rxData.RxState = Datatransporter.RxStates.REACTION;
                try
                {
                    // Only lane and time are parsed; laps, best flag and message keep their
                    // earlier values.
                    string[] ret = rxString.Split(';');
                    rxData.RxLane = Convert.ToInt16(ret[0].Replace(it.rr.Cw(), string.Empty)) + ModuleFirstLane;
                    rxData.RxTime = Convert.ToDateTime(ret[1]);
                }
                catch
                {
                    Console.WriteLine(DateTime.Now.ToString() + it.rr.BL() + rxString);
                    rxlogStr = it.rr.CX() + rxString;
                }
            }
            else if (rxString.StartsWith(it.rr.Cx()))
            {
                rxData.RxState = Datatransporter.RxStates.CFG;
                rxData.RxLane = 1;
                rxData.RxLaps = 1;
                rxData.RxBest = false;
                // Everything after the first seven characters becomes the message. A string
                // shorter than seven throws, since this branch has no try.
                rxData.RxMessage = rxString.Substring(7);
                rxData.RxTime = new DateTime();
            }
            else
            {
                // Unknown messages keep their full text as the message, with neutral values
                // elsewhere.
                rxData.RxState = Datatransporter.RxStates.NONE;
                rxData.RxLane = 1;
                rxData.RxLaps = 1;
                rxData.RxBest = false;
                rxData.RxMessage = rxString;
                rxData.RxTime = new DateTime();
            }

            // Runs after every branch. A message from a non-zero index that left the state at
            // NONE, including a NONE carried over from an earlier call, is marked SKIP instead.
            if (rxData.RxState == Datatransporter.RxStates.NONE && ComVectorIndex != 0)
            {
                rxData.RxState = Datatransporter.RxStates.SKIP;
                rxData.RxMessage = it.rr.CY();
            }

            return rxlogStr;
        }
    }
}
