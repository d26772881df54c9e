// Stand-in for SLABHIDTOUART_DLL, the wrapper of Silicon Labs' SLABHIDtoUART.dll (the CP2110 USB
// lap counter, a device). It answers with the library's status codes; no device is attached, and
// HidUart_Read hands back the bytes that a caller gave to Feed, as the device would have sent them.
using System;
using System.Collections.Generic;
using System.Text;

namespace SLABHIDTOUART_DLL
{
    public static class SLABHIDTOUART
    {
        public const int HID_UART_SUCCESS = 0x00;
        public const int HID_UART_DEVICE_NOT_FOUND = 0x01;
        public const int HID_UART_INVALID_HANDLE = 0x02;
        public const int HID_UART_READ_TIMED_OUT = 0x12;

        private static readonly Queue<byte> received = new Queue<byte>();

        /// <summary>Queues bytes as if the device had sent them.</summary>
        public static void Feed(params byte[] data)
        {
            lock (received) foreach (var b in data) received.Enqueue(b);
        }

        public static int HidUart_GetNumDevices(ref uint numDevices, ushort vid, ushort pid)
        {
            numDevices = 0;
            return HID_UART_SUCCESS;
        }

        public static int HidUart_GetString(uint deviceNum, ushort vid, ushort pid, StringBuilder deviceString, int options)
            => HID_UART_DEVICE_NOT_FOUND;

        public static int HidUart_Open(ref IntPtr device, uint deviceNum, ushort vid, ushort pid)
        {
            device = IntPtr.Zero;
            return HID_UART_DEVICE_NOT_FOUND;
        }

        public static int HidUart_GetPartNumber(IntPtr device, ref byte partNumber, ref byte version)
            => HID_UART_INVALID_HANDLE;

        public static int HidUart_SetUartConfig(IntPtr device, int baudRate, int dataBits, int parity, int stopBits, int flowControl)
            => HID_UART_INVALID_HANDLE;

        public static int HidUart_SetTimeouts(IntPtr device, int readTimeout, int writeTimeout)
            => HID_UART_INVALID_HANDLE;

        public static int HidUart_Read(IntPtr device, byte[] buffer, int numBytesToRead, ref uint numBytesRead)
        {
            lock (received)
            {
                numBytesRead = 0;
                while (numBytesRead < numBytesToRead && received.Count > 0)
                    buffer[numBytesRead++] = received.Dequeue();
            }
            return numBytesRead > 0 ? HID_UART_SUCCESS : HID_UART_READ_TIMED_OUT;
        }
    }
}
