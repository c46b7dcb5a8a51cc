/*
 * Wraps exports of a native DLL that read and write command data and settings pages, and decodes
 * fixed fields of settings page 6 into numbers. Each getter reads into a fresh four-byte buffer
 * that starts zeroed. A one-byte field therefore comes back as its unsigned value, and a four-byte
 * field is reinterpreted with BitConverter in machine byte order. The getters return the decoded
 * value, not the read's status code.
 */
using System;
using System.Runtime.InteropServices;

namespace DCHUService
{
    internal class DCHU
    {
        [DllImport("InsydeDCHU.dll", EntryPoint = "GetDCHU_Data_Integer")]
        private static extern int GetDCHU_Data_Integer(int command, ref int data);

        [DllImport("InsydeDCHU.dll", EntryPoint = "SetDCHU_Data")]
        public static extern int SetDCHU_Data(int command, byte[] buffer, int length);

        [DllImport("InsydeDCHU.dll", EntryPoint = "GetDCHU_Data_Buffer")]
        public static extern int GetDCHU_Data_Buffer(int command, ref byte buffer);

        /// <summary>
        /// Native code copies length bytes from the given page and offset into memory starting at
        /// buffer, so the getters below, which pass four-byte arrays, keep length at 4 or less.
        /// </summary>
        [DllImport("InsydeDCHU.dll", EntryPoint = "ReadAppSettings")]
        public static extern int ReadAppSettings(int page, int offset, int length, ref byte buffer);

        [DllImport("InsydeDCHU.dll", EntryPoint = "WriteAppSettings")]
        public static extern int WriteAppSettings(int page, int offset, int length, ref byte buffer);

        public static int GetDCHU_Data(int command, ref int data)
        {
            return GetDCHU_Data_Integer(command, ref data);
        }

        /// <summary>
        /// Parses strData as the command number and stores the same number as the first data byte,
        /// so "12" sends command 12 with byte 12 and length 2, the character count. Values outside
        /// 0–255 make Convert.ToByte throw before anything is sent.
        /// </summary>
        public static int SetDCHU_Data(string strData)
        {
            int command = Convert.ToInt32(strData);
            byte[] array = new byte[256];
            array[0] = Convert.ToByte(strData);
            return SetDCHU_Data(command, array, strData.Length);
        }

        public static int GetDCHU_Data(int command, ref byte buffer)
        {
            return GetDCHU_Data_Buffer(command, ref buffer);
        }

        /// <summary>
        /// Passes the first element by reference so the native side reaches the whole array; a null
        /// or empty buffer throws on indexing, and the catch turns that, like any other exception,
        /// into a 0 result.
        /// </summary>
        public static int WriteAppSettings(int page, int offset, int length, byte[] buffer)
        {
            try
            {
                return WriteAppSettings(page, offset, length, ref buffer[0]);
            }
            catch
            {
                return 0;
            }
        }

        public static int GetPowerLimit1CurrentValue()
        {
            var buffer = new byte[4];
            // Offsets 33, 37 and 41 hold adjacent four-byte fields, the first two read as Int32
            // and the third as a float.
            ReadAppSettings(6, 33, 4, ref buffer[0]);
            return BitConverter.ToInt32(buffer, 0);
        }

        public static float GetPowerLimitTimeValue()
        {
            var buffer = new byte[4];
            ReadAppSettings(6, 41, 4, ref buffer[0]);
            return BitConverter.ToSingle(buffer, 0);
        }

        public static int GetPowerLimit2CurrentValue()
        {
            var buffer = new byte[4];
            ReadAppSettings(6, 37, 4, ref buffer[0]);
            return BitConverter.ToInt32(buffer, 0);
        }

        public static int GetCPUVRAuto()
        {
            var buffer = new byte[4];
            // Only one byte is read, so the upper three stay zero and a stored 1 returns 1; the
            // other one-byte getters rely on the same zeroing.
            ReadAppSettings(6, 74, 1, ref buffer[0]);
            return BitConverter.ToInt32(buffer, 0);
        }

        public static float GetCPUVRCurrentValue()
        {
            var buffer = new byte[4];
            ReadAppSettings(6, 49, 4, ref buffer[0]);
            return BitConverter.ToSingle(buffer, 0);
        }

        public static int GetAdaptiveCurrentValue()
        {
            var buffer = new byte[4];
            ReadAppSettings(6, 61, 4, ref buffer[0]);
            return BitConverter.ToInt32(buffer, 0);
        }

        public static float GetOverrideCurrentValue()
        {
            var buffer = new byte[4];
            ReadAppSettings(6, 97, 4, ref buffer[0]);
            int mantissa = BitConverter.ToInt32(buffer, 0);
            // The exponent is one byte, read into a clean buffer so no byte of the mantissa stays.
            buffer = new byte[4];
            ReadAppSettings(6, 101, 1, ref buffer[0]);
            int exponent = BitConverter.ToInt32(buffer, 0);
            // Divides by ten to the exponent, so mantissa 1250 with exponent 3 gives 1.25, and
            // exponent 0 leaves the mantissa unchanged.
            return mantissa / (float) Math.Pow(10.0, exponent);
        }

        public static int GetCPUCoreRatioCurrentValue(int core)
        {
            var buffer = new byte[4];
            // Core n maps to offset 52 + n for n from 1 to 8; any other value skips every read and
            // returns 0 from the zeroed buffer.
            switch (core)
            {
                case 1:
                    ReadAppSettings(6, 53, 1, ref buffer[0]);
                    break;
                case 2:
                    ReadAppSettings(6, 54, 1, ref buffer[0]);
                    break;
                case 3:
                    ReadAppSettings(6, 55, 1, ref buffer[0]);
                    break;
                case 4:
                    ReadAppSettings(6, 56, 1, ref buffer[0]);
                    break;
                case 5:
                    ReadAppSettings(6, 57, 1, ref buffer[0]);
                    break;
                case 6:
                    ReadAppSettings(6, 58, 1, ref buffer[0]);
                    break;
                case 7:
                    ReadAppSettings(6, 59, 1, ref buffer[0]);
                    break;
                case 8:
                    ReadAppSettings(6, 60, 1, ref buffer[0]);
                    break;
            }

            return BitConverter.ToInt32(buffer, 0);
        }

        public static int GetCPUVoltageMode()
        {
            var buffer = new byte[4];
            ReadAppSettings(6, 73, 1, ref buffer[0]);
            return BitConverter.ToInt32(buffer, 0);
        }
    }
}
