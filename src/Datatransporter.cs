/*
 * Carries one decoded timing result, filled in place by the interface classes, plus the frame list
 * from the last read.
 */
using System;
using System.Collections.Generic;

namespace NORRELIX
{
	public class Datatransporter
	{
		public string RxMessage { get; set; }
		public int RxLane { get; set; }
		public int RxLaps { get; set; }
		public bool RxBest { get; set; }
		public DateTime RxTime { get; set; }
		public RxStates RxState { get; set; }
		public List<int[]> Ds300List { get; set; }

		/// <summary>
		/// Result kinds; several paths report ignored input as SKIP instead of NONE.
		/// </summary>
		public enum RxStates
		{
			NONE,
			READY,
			GO,
			COUNTDOWN,
			TIME,
			TIMEPRA,
			TIMEQUAL,
			TIMERACE,
			TIMEWAP,
			END,
			LAPS,
			LAPSPRA,
			LAPSQUAL,
			LAPSRACE,
			LAPWAP,
			REACTION,
			PAUSE,
			ENDPAUSE,
			ABORT,
			INITCOUNTDOWN,
			FLAG,
			REFILL,
			PENALTY,
			CFG,
			SKIP
		}
	}
}
