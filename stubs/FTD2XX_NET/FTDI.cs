// Stand-in for FTDI's FTD2XX_NET driver wrapper (not served by NuGet): only the members
// that FTDI_control calls, under FTDI's names, so that FTDI's own FTD2XX_NET.dll replaces it.
// Behind it stands one simulated device, Simulated_STM32.Device, at index 0.
// The device answers as soon as it is written to, so a read never waits for its timeout.
using System;

namespace FTD2XX_NET
{
    public class FTDI
    {
        public enum FT_STATUS
        {
            FT_OK = 0,
            FT_DEVICE_NOT_FOUND = 2,
            FT_DEVICE_NOT_OPENED = 3,
        }

        public class FT_DATA_BITS
        {
            public const byte FT_BITS_8 = 8;
        }

        public class FT_STOP_BITS
        {
            public const byte FT_STOP_BITS_1 = 0;
        }

        public class FT_PARITY
        {
            public const byte FT_PARITY_EVEN = 2;
        }

        public class FT_PURGE
        {
            public const byte FT_PURGE_RX = 1;
            public const byte FT_PURGE_TX = 2;
        }

        Simulated_STM32 device;

        // the bootloader's framing is needed for the device to understand what is written
        bool framing_8E1 = false;

        public FT_STATUS OpenByIndex(UInt32 index)
        {
            if (index != 0)
                return FT_STATUS.FT_DEVICE_NOT_FOUND;

            device = Simulated_STM32.Device;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetBaudRate(UInt32 BaudRate)
        {
            return device == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDataCharacteristics(byte DataBits, byte StopBits, byte Parity)
        {
            framing_8E1 = DataBits == FT_DATA_BITS.FT_BITS_8 && StopBits == FT_STOP_BITS.FT_STOP_BITS_1 && Parity == FT_PARITY.FT_PARITY_EVEN;
            return device == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS SetTimeouts(UInt32 ReadTimeout, UInt32 WriteTimeout)
        {
            return device == null ? FT_STATUS.FT_DEVICE_NOT_OPENED : FT_STATUS.FT_OK;
        }

        public FT_STATUS Write(byte[] dataBuffer, Int32 numBytesToWrite, ref UInt32 numBytesWritten)
        {
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            for (int i = 0; i < numBytesToWrite; i++)
            {
                if (framing_8E1)
                    device.Receive(dataBuffer[i]);
            }
            numBytesWritten = (UInt32)numBytesToWrite;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Read(byte[] dataBuffer, UInt32 numBytesToRead, ref UInt32 numBytesRead)
        {
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            numBytesRead = 0;
            while (numBytesRead < numBytesToRead && device.Output.Count > 0)
                dataBuffer[numBytesRead++] = device.Output.Dequeue();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS Purge(UInt32 purgemask)
        {
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            // what is written reaches the device at once, so only the receive buffer holds anything
            if ((purgemask & FT_PURGE.FT_PURGE_RX) != 0)
                device.Output.Clear();
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetRTS(bool Enable)
        {
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            device.BOOT0 = Enable;
            return FT_STATUS.FT_OK;
        }

        public FT_STATUS SetDTR(bool Enable)
        {
            if (device == null)
                return FT_STATUS.FT_DEVICE_NOT_OPENED;

            // DTR holds the reset; the device starts when it is released
            if (!Enable)
                device.Reset();
            return FT_STATUS.FT_OK;
        }
    }
}
