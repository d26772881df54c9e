/*
 * Decodes the fixed 21-byte binary frames of the DS300 protocol read from a serial port. Dataread
 * splits the incoming bytes into frames starting with 0xE0 and stores them in rxData.Ds300List.
 * The caller then passes each frame, with the previously handled frame, to RxTranslate.
 * RxTranslate verifies the checksum, drops repeats and writes state, lane, laps and time into the
 * shared rxData. It never resets RxState at the start, so a frame it ignores leaves the previous
 * state in place.
 */
using ia;
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;

namespace NORRELIX
{

	//*****************************************************************************
	// Name: DSx00_interface
	// Desc:  DS300IR Protocol
	//  0    ID          224
	//  1    MSG_TYPE    161-167..192
	//  2    SID         10
	//  3    FET         0xff
	//  4    cont        0..65535 byte wrap per module
	//  5    command     5
	//  6    data        0..255
	//  7    Flags       0
	//  8    Command     .. countdown
	//  9    Command     .. lap
	// 10    Command     .. 
	// 11    Laps        .. 999
	// 12    Laps
	// 13    Zeit        ..
	// 14    Zeit        ..
	// 15    Zeit        ..
	// 16    Zeit        ..
	// 17    Millisec    ..
	// 18    Checksum
	// 19    0
	// 20    0x1c
	//*****************************************************************************
	class DSx00_interface
	{
		/// <summary>
		/// Frame length in bytes; both reading and the checksum positions depend on it.
		/// </summary>
		private const int LENG = 21;
		public Datatransporter rxData = new Datatransporter();
		private bool Repeated;

		public void Init()
		{
			rxData.RxState = Datatransporter.RxStates.NONE;
			rxData.RxMessage = string.Empty;
			rxData.RxLaps = 0;
			rxData.RxLane = 0;
			rxData.RxBest = false;
			rxData.RxTime = DateTime.MinValue;

			rxData.Ds300List = new List<int[]>();
		}

		//*****************************************************************************
		// Name: Ds300_Dataread( tmpPort)
		// Desc:  DS300 Rs232
		//  Parameter: 
		//      tmpPort = SerialPort
		//*****************************************************************************
		public bool Dataread(SerialPort tmpPort)
		{
			// Each call starts a fresh list, and every frame is read to its full 21 bytes. After a
			// full frame, another is read only if bytes are already waiting. A first byte other
			// than 0xE0 returns false and keeps frames already stored.
			int i = 0;
			int[] Data = new int[LENG];
			rxData.Ds300List = new List<int[]>();

			while (i < LENG)
			{
				int ar3210 = tmpPort.ReadByte() & 0xFF;
				Data[i++] = ar3210;
				if ((i == 1) && (ar3210 == 0xe0)) { }//continue
				else if ((i == 1) && (ar3210 != 0xe0)) { return false; } //wrong begin data structure
				else if (i >= LENG)
				{
					rxData.Ds300List.Add(Data);

					if (tmpPort.BytesToRead > 0)
					{
						i = 0;
						// A new array is needed because the finished one is now held in the list.
						Data = new int[LENG];
					}
					else { return true; }
				}
			}

			return true;
		}


		//*****************************************************************************
		// Name: Ds300_RxTranslate( Ds300Data data[])
		// Desc:  DS300 irDA Protocol
		//*****************************************************************************
		public void RxTranslate(int[] Ds300Data, int[] Ds300Old, int ModuleFirstLane, int ComVectorIndex, int DSModuleLanes)
		{
			// Lane defaults to 1, so a lap frame without a recognised lane bit still yields 1 plus
			// ModuleFirstLane.
			rxData.RxLane = 1;

			if (Ds300Data.Length >= LENG)
			{
				Repeated = false;
				// The low byte of the sum of bytes 1–17 plus byte 19 must equal byte 18; a sum of
				// 0x2A5 needs 0xA5. Short or failing frames change only the lane.
				int CheckSum = 0;
				for (int i = 1; i < 18; i++)
				{
					CheckSum += Ds300Data[i];
				}
				CheckSum += Ds300Data[19];
				if ((CheckSum & 0xff) == Ds300Data[18])
				{
					// A frame whose byte 1 equals the previous frame's byte 1 counts as a repeat,
					// which covers a held button.
					if ((Ds300Old[1] == Ds300Data[1])) { Repeated = true; } //check single-button-is-pressed-too-long situation
					else
					{
						Repeated = true;
						for (int i = 0; i < LENG; i++)
						{
							if (Ds300Data[i] != Ds300Old[i]) { Repeated = false; }     //check identical message
						}
					}
					if (!Repeated)
					{
						int Message_Type = Ds300Data[2];
						int FET = Ds300Data[20];
						int MSG = Ds300Data[7];
						switch (MSG)
						{
							case 0x00:  //infrared messages: flags
								// Commands in byte 8 are accepted only on the port with
								// ComVectorIndex 0; other ports report SKIP.
								if (ComVectorIndex == 0)
								{
									switch (Ds300Data[8])
									{
										case 0xa1:
											rxData.RxState = Datatransporter.RxStates.COUNTDOWN;
											rxData.RxMessage = qr.aO();
											break;
										case 0xa2:
											rxData.RxState = Datatransporter.RxStates.COUNTDOWN;
											rxData.RxMessage = qr.ao();
										break;
										case 0xa3:
											rxData.RxState = Datatransporter.RxStates.GO;
											rxData.RxMessage = qr.aP();
											break;
										case 0xa4:
											rxData.RxState = Datatransporter.RxStates.END;
											rxData.RxMessage = qr.ap();
											break;
										case 0xa5:
											rxData.RxState = Datatransporter.RxStates.PAUSE;
											rxData.RxMessage = qr.aQ();
											break;
										case 0xa6:
											rxData.RxState = Datatransporter.RxStates.ENDPAUSE;
											rxData.RxMessage = qr.aq();
											break;
										case 0xa7:
											rxData.RxState = Datatransporter.RxStates.ABORT;
											rxData.RxMessage = qr.aR();
											break;
										case 0xc0:
											rxData.RxState = Datatransporter.RxStates.TIME;
											// Bytes 13–15 are BCD hours, minutes and seconds:
											// 0x12, 0x34, 0x56 gives 12*3600 + 34*60 + 56 = 45296
											// s.
											TimeSpan tst2 = TimeSpan.FromSeconds(
												((Ds300Data[13] >> 4) * 10 + (Ds300Data[13] & 0xf)) * 3600 +
												((Ds300Data[14] >> 4) * 10 + (Ds300Data[14] & 0xf)) * 60 +
												((Ds300Data[15] >> 4) * 10 + (Ds300Data[15] & 0xf)));
											rxData.RxTime = DateTime.Parse(tst2.ToString());
											break;
										default:
											// Unknown command: only the message changes, and
											// RxState keeps its earlier value.
											rxData.RxMessage = qr.ar();
											break;
									}
								}
								else
								{
									rxData.RxState = Datatransporter.RxStates.SKIP;
									rxData.RxMessage = qr.aS();
								}
								break;

							case 0x1b: //lap messages
								rxData.RxState = Datatransporter.RxStates.LAPS;
								// With DSModuleLanes 3 and byte 4 equal to 2, modoffs = 4*2*1 = 8;
								// a byte 4 of 0 or 1 gives 0.
								int modoffs= Ds300Data[4] > 0 ? (DSModuleLanes+1) * 2 * (Ds300Data[4] - 1) : 0;
								// Byte 10 is a single lane bit, from 0x80 for lane 1 down to 0x01
								// for lane 8. For example, 0x20 with modoffs 8 gives 11 before
								// ModuleFirstLane is added.
								switch (Ds300Data[10])
								{
									case 0x80:
										rxData.RxLane = 1 + modoffs;
										break;
									case 0x40:
										rxData.RxLane = 2 + modoffs;
										break;
									case 0x20:
										rxData.RxLane = 3 + modoffs;
										break;
									case 0x10:
										rxData.RxLane = 4 + modoffs;
										break;
									case 0x8:
										rxData.RxLane = 5 + modoffs;
										break;
									case 0x4:
										rxData.RxLane = 6 + modoffs;
										break;
									case 0x2:
										rxData.RxLane = 7 + modoffs;
										break;
									case 0x1:
										rxData.RxLane = 8 + modoffs;
										break;
								}
                                rxData.RxLane += ModuleFirstLane;
								// Four BCD digits: bytes 0x01 and 0x23 give 123 laps.
								rxData.RxLaps = (Ds300Data[11] >> 4) * 1000 + (Ds300Data[11] & 0xf) * 100 + (Ds300Data[12] >> 4) * 10 + (Ds300Data[12] & 0xf);
								if (Ds300Data[9] == 0xa8 || Ds300Data[9] == 0xA9) { rxData.RxBest = true; }
								else { rxData.RxBest = false; }
								// The first lap gets a fixed time; later laps build a time string
								// from bytes 13–17.
								if (rxData.RxLaps == 1) { rxData.RxTime = DateTime.Parse(qr.@as()); }
								else
								{
									rxData.RxTime = DateTime.Parse(String.Concat(Ds300Data[13].ToString(qr.aT()), qr.at(), Ds300Data[14].ToString(qr.aT()), qr.at(), Ds300Data[15].ToString(qr.aT()), qr.aU(), Ds300Data[16].ToString(qr.aT()), Ds300Data[17].ToString(qr.aT())));
								}
								break;

							case 0x3a: //time-with-hours message
								if (Ds300Data[8] == 0xA1) //countdown give value is at same place as max value
								{
									// Hours come from the high nibble of byte 9; minutes from its
									// low nibble and the high nibble of byte 10; tens of seconds
									// from the low nibble of byte 10. Bytes 0x12 and 0x34 give 1 h
									// 23 min 40 s = 5020 s.
									TimeSpan tst = TimeSpan.FromSeconds((Ds300Data[9] >> 4) * (3600) + (((Ds300Data[9] & 0xf) * 10) + (Ds300Data[10] >> 4)) * (60) + (Ds300Data[10] & 0xf) * (10));
									rxData.RxTime = DateTime.Parse(tst.ToString());
									rxData.RxMessage = qr.aO();
								// Other ports still get the time and message but keep their state.
								if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.INITCOUNTDOWN; }
								}
								break;
							case 0x3b: //time-with-hours message
								if (Ds300Data[8] == 0xA1) //countdown give value is at same place as max value
								{
									rxData.RxTime = new DateTime(0);
									rxData.RxMessage = qr.aO();
								if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.INITCOUNTDOWN; }
								}
								break;
							case 0x3C: //time-with-hours message
								if (Ds300Data[8] == 0xA1) //countdown give value is at same place as max value
								{
									rxData.RxTime = new DateTime(0);
									rxData.RxMessage = qr.aO();
								if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.INITCOUNTDOWN; }
								}
								break;
							case 0x3D: //time-with-hours message
								if (Ds300Data[8] == 0xA1) //countdown give value is at same place as max value
								{
									rxData.RxTime = new DateTime(0);
									rxData.RxMessage = qr.aO();
								if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.INITCOUNTDOWN; }
								}
								break;
							case 0x3E: //time-with-hours message
								if (Ds300Data[8] == 0xA1) //countdown give value is at same place as max value
								{
									TimeSpan tst = TimeSpan.FromSeconds((((Ds300Data[9] >> 4) * 10 + (Ds300Data[9] & 0xf)) * (3600) + ((Ds300Data[10] >> 4) * 10 + (Ds300Data[10] & 0xf)) * (60) + ((Ds300Data[11] >> 4) * 10 + (Ds300Data[11] & 0xf))));
									// The cap of 23:59:59.999 keeps the formatted TimeSpan a time
									// of day for DateTime.Parse; BCD hours of 0x99 would otherwise
									// exceed one day.
									if (tst.TotalSeconds >= 86400) { tst = TimeSpan.FromMilliseconds(86399999); }
									rxData.RxTime = DateTime.Parse(tst.ToString());
									rxData.RxMessage = qr.aO();
								if (ComVectorIndex == 0) { rxData.RxState = Datatransporter.RxStates.INITCOUNTDOWN; }
								}
								break;

							case 0x1c: //reaction message
							break;

							default:
								
								break;
						}

						// filter out non-valid messages in 2-or-more-lane mode
						if ((Ds300Data[4] > 1)&&(rxData.RxState != Datatransporter.RxStates.LAPS))
						{
							rxData.RxState = Datatransporter.RxStates.NONE;
						}
					}
					else
					{
						rxData.RxState = Datatransporter.RxStates.NONE;
						// A repeat is reported as NONE, with the frame bytes joined as the
						// message.
						rxData.RxMessage = string.Join(qr.b(), Ds300Data.Select(x => x.ToString(qr.aT())));
					}

					// Only secondary ports turn NONE into SKIP; port 0 can still return NONE.
					if(rxData.RxState == Datatransporter.RxStates.NONE && ComVectorIndex != 0)
					{
						rxData.RxState = Datatransporter.RxStates.SKIP;
						rxData.RxMessage = qr.aS();
					}
				}
			}
		}
	}
}
