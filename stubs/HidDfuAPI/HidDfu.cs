// Stand-in for the vendor's HidDfuAPI binding to its native HidDfu.dll and the
// USB HID DFU devices behind it, neither of which can be had here. Replace this
// file with the vendor's binding to use real devices.
// The simulated devices come from the environment variable HIDDFU_DEVICES: one
// firmware version per device, devices separated by ';' and the parts of a
// version by ',' (e.g. "3,1,0;3,1,2" is two devices). Unset or empty: none.
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace HidDfuAPI
{
    public static class HidDfu
    {
        const int HIDDFU_ERROR_NONE = 0;
        const int HIDDFU_ERROR_SEQUENCE = -1;
        const int HIDDFU_ERROR_CONNECTION = -2;
        const int HIDDFU_ERROR_FILE_OPEN_FAILED = -3;
        const int HIDDFU_ERROR_FILE_INVALID_FORMAT = -5;

        static string[] connectedVersions;
        static byte progress;
        static IntPtr lastError = IntPtr.Zero;

        public static int hidDfuConnect(ushort vid, ushort pid, ushort usage, ushort usagePage, out ushort count)
        {
            string devices = Environment.GetEnvironmentVariable("HIDDFU_DEVICES");
            if (string.IsNullOrEmpty(devices))
            {
                count = 0;
                return Fail(HIDDFU_ERROR_CONNECTION, "No device connected");
            }

            connectedVersions = devices.Split(';');
            count = (ushort)connectedVersions.Length;
            return HIDDFU_ERROR_NONE;
        }

        public static int hidDfuDisconnect()
        {
            connectedVersions = null;
            return HIDDFU_ERROR_NONE;
        }

        public static int hidDfuGetFirmwareVersions(StringBuilder versions, out ushort length, byte resetAfter)
        {
            length = 0;
            if (connectedVersions == null)
                return Fail(HIDDFU_ERROR_SEQUENCE, "Not connected");

            versions.Clear().Append(string.Join(";", connectedVersions));
            length = (ushort)versions.Length;
            return HIDDFU_ERROR_NONE;
        }

        public static int hidDfuUpgradeBin(string fileName)
        {
            if (connectedVersions == null)
                return Fail(HIDDFU_ERROR_SEQUENCE, "Not connected");

            byte[] data;
            try
            {
                data = File.ReadAllBytes(fileName);
            }
            catch (Exception)
            {
                return Fail(HIDDFU_ERROR_FILE_OPEN_FAILED, "Can not open " + fileName);
            }
            if (data.Length == 0)
                return Fail(HIDDFU_ERROR_FILE_INVALID_FORMAT, "Empty upgrade file " + fileName);

            progress = 100;
            return HIDDFU_ERROR_NONE;
        }

        public static byte hidDfuGetProgress()
        {
            return progress;
        }

        // An upgrade that hidDfuUpgradeBin has started has already sent all its data.
        public static int hidDfuGetResult()
        {
            return HIDDFU_ERROR_NONE;
        }

        public static IntPtr hidDfuGetLastError()
        {
            return lastError;
        }

        static int Fail(int error, string text)
        {
            Marshal.FreeHGlobal(lastError);
            lastError = Marshal.StringToHGlobalAnsi(text);
            return error;
        }
    }
}
