using SLABHIDTOUART_DLL;
using System;
using System.Collections.Generic;

namespace NORRELIX
{
	class EasyLap_interface
	{
		const int LENG = 21;

		public Datatransporter rxData = new Datatransporter();

		//*****************************************************************************
		// Name: Dataread( ComPtr)
		// Desc:  EasyLap
		//
		//  Parameter: 
		//      ComPtr = Pointer from USB-UART-Bridge
		//*****************************************************************************
		public void Dataread(IntPtr ComPtr)
		{
			// Frames are length-prefixed: the first byte gives the total frame length, so a frame
			// is complete once that many bytes have arrived.
			rxData.Ds300List = new List<int[]>();

            uint NauInTransferSize =1;
            byte[] BufRd = new byte[1];
			int Length = -1;
            List<int> Data = new List<int>();

			// Reads one byte at a time until the bridge returns zero bytes, so one call drains
			// everything currently buffered.
			while (NauInTransferSize != 0)
			{
				SLABHIDTOUART.HidUart_Read(ComPtr, BufRd, 1, ref NauInTransferSize);

				if (NauInTransferSize == 1)
				{
					Data.Add(BufRd[0]);
					if (Data.Count > 0) { Length = (int)Data[0]; }
					// Data is cleared after each complete frame, so every frame in the buffer
					// matches this length check.
					if (Data.Count == Length)
					{
						int[] ints = new int[Length];
						Data.GetRange(0, Length).CopyTo(ints, 0);

						rxData.Ds300List.Add(ints);
						Data.Clear();
					}
				}
			}
		}

		//*****************************************************************************
		// Name: RxTranslate( int[] Command)
		// Desc:  EasyLap Protocol
		//
		//  Parameter: 
		//      Command = message buffer
		//*****************************************************************************
		public void RxTranslate(int[] Command)
		{ 
			 // Command[2] is the message type; laps sit little-endian in bytes 3..5 and lap time
			 // in milliseconds in bytes 7..10.
			 rxData.RxLane = 1;
			 rxData.RxState = Datatransporter.RxStates.NONE;
			try
			{
				switch (Command[2])
				{
					case 0x83:	//EL time message
						// Little-endian millisecond count, e.g. bytes 3..6 = E8 03 00 00 gives
						// 1000 ms.
						long Time = Command[6] << 24 | Command[5] << 16 | Command[4] << 8 | Command[3];
						rxData.RxState = Datatransporter.RxStates.TIME;
						TimeSpan tst = TimeSpan.FromMilliseconds(Time);
						rxData.RxTime = DateTime.Today + tst;
						break;

					case 0x84:	//El laps message
						int Laps = Command[5] << 16 | Command[4] << 8 | Command[3];
						long LapTime = Command[10] << 24 | Command[9] << 16 | Command[8] << 8 | Command[7];
						rxData.RxState = Datatransporter.RxStates.LAPS;
						TimeSpan tst2 = TimeSpan.FromMilliseconds(LapTime);
						// The lap time travels as a time of day on today's date; DateTime.Parse
						// fails for times of a day or more, and the empty catch then drops the
						// message.
						rxData.RxTime = DateTime.Parse(tst2.ToString());
						// A zero lap count yields an empty message rather than "0".
						rxData.RxLaps = Laps;
						if (Laps != 0) { rxData.RxMessage = Laps.ToString(); }
						else { rxData.RxMessage = string.Empty; }
						break;
				}
			}
			catch { }
		}

		// EasLap has no messages
		public void DataWrite(IntPtr ComPtr)
		{
			byte[] Message = { 0x03, 0xA5, 0x05 };
		}
	}
}
