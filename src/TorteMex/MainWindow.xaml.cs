/*
 * WPF window that finds a firmware .bin file in the working directory, lists connected HID DFU
 * devices with their firmware versions, and flashes the file onto the device through the HidDfu
 * API. Each HidDfu call returns an int status that HidDfuError logs and turns into a failed flag.
 * Scans and upgrades follow the same order: connect, work, then disconnect. The isDevConnected
 * flag records whether a connection is held open, and a timer rescans for devices only while it is
 * false. The gFwFile path is set by the file check and used later by the upgrade.
 */
using System;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Threading;
using System.Windows.Threading;
using System.Runtime.InteropServices;
using System.IO;

using HidDfuAPI;
using System.Windows.Controls.Primitives;

namespace TorteMex
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        string gFwFile;
        private DispatcherTimer detectTimer;

        #region Error handling

        enum HidDfuError_e : int
        {

            HIDDFU_ERROR_NONE = 0,
            HIDDFU_ERROR_SEQUENCE = -1,
            HIDDFU_ERROR_CONNECTION = -2,
            HIDDFU_ERROR_FILE_OPEN_FAILED = -3,
            HIDDFU_ERROR_FILE_WRITE_FAILED = -4,
            HIDDFU_ERROR_FILE_INVALID_FORMAT = -5,
            HIDDFU_ERROR_FILE_CRC_INCORRECT = -6,
            HIDDFU_ERROR_FILE_READ_FAILED = -7,
            HIDDFU_ERROR_UPGRADE_FAILED = -8,
            HIDDFU_ERROR_RESET_FAILED = -9,
            HIDDFU_ERROR_OUT_OF_MEM = -10,
            HIDDFU_ERROR_INVALID_PARAMETER = -11,
            HIDDFU_ERROR_DRIVER_INTERFACE_FAILURE = -12,
            HIDDFU_ERROR_OPERATION_FAILED_TO_START = -13,
            HIDDFU_ERROR_BUSY = -14,
            HIDDFU_ERROR_CLEAR_STATUS_FAILED = -15,
            HIDDFU_ERROR_DEVICE_FIRMWARE = -16,
            HIDDFU_ERROR_UNSUPPORTED = -17,
            HIDDFU_ERROR_OPERATION_PARTIAL_SUCCESS = -18,
            HIDDFU_ERROR_PARAM_TOO_SMALL = -19,
            HIDDFU_ERROR_UNKNOWN = -20,
            HIDDFU_ERROR_VERSION_MISMATCH = -21
        }

        /// <summary>
        /// Indexed by the negated status code, so entry order must match the enum: status -6 reads
        /// index 6, "HIDDFU_ERROR_FILE_CRC_INCORRECT".
        /// </summary>
        string[] HidDfuErrorString = new string[]
        {
                "HIDDFU_ERROR_NONE",
                "HIDDFU_ERROR_SEQUENCE",
                "HIDDFU_ERROR_CONNECTION",
                "HIDDFU_ERROR_FILE_OPEN_FAILED",
                "HIDDFU_ERROR_FILE_WRITE_FAILED",
                "HIDDFU_ERROR_FILE_INVALID_FORMAT",
                "HIDDFU_ERROR_FILE_CRC_INCORRECT",
                "HIDDFU_ERROR_FILE_READ_FAILED",
                "HIDDFU_ERROR_UPGRADE_FAILED",
                "HIDDFU_ERROR_RESET_FAILED",
                "HIDDFU_ERROR_OUT_OF_MEM",
                "HIDDFU_ERROR_INVALID_PARAMETER",
                "HIDDFU_ERROR_DRIVER_INTERFACE_FAILURE",
                "HIDDFU_ERROR_OPERATION_FAILED_TO_START",
                "HIDDFU_ERROR_BUSY",
                "HIDDFU_ERROR_CLEAR_STATUS_FAILED",
                "HIDDFU_ERROR_DEVICE_FIRMWARE",
                "HIDDFU_ERROR_UNSUPPORTED",
                "HIDDFU_ERROR_OPERATION_PARTIAL_SUCCESS",
                "HIDDFU_ERROR_PARAM_TOO_SMALL",
                "HIDDFU_ERROR_UNKNOWN",
                "HIDDFU_ERROR_VERSION_MISMATCH"
        };
        /// <summary>
        /// Returns true for any non-zero status and prints its name; for example, -3 prints
        /// "HIDDFU_ERROR_FILE_OPEN_FAILED" and returns true, while 0 returns false silently.
        /// </summary>
        private bool HidDfuError(int retVal)
        {
            if (retVal != (int)HidDfuError_e.HIDDFU_ERROR_NONE)
            {
                Console.WriteLine(HidDfuErrorString[0 - retVal]);
                return true;
            }
            return false;
        }
        #endregion
        public MainWindow()
        {
            InitializeComponent();

            // Without a firmware file the process exits at once, but a missing device only shows a
            // warning, because the timer keeps looking for one.
            if (!CheckUpgradeFile())
            {
                MessageBox.Show("Can not find Upgrade file", "Error");
                Environment.Exit(0);
            }

            if (!CheckDevice())
            {
                MessageBox.Show("Can not find device, please check usb connection", "ERROR");
            }

            // Polls every 800 ms so a device plugged in after startup appears in the list without
            // pressing Refresh.
            this.detectTimer = new DispatcherTimer();
            this.detectTimer.Interval = TimeSpan.FromMilliseconds(800);
            this.detectTimer.Tick += DetectTimer_Tick;
            this.detectTimer.Start();

            this.Closed += new System.EventHandler(AppClosed);
        }

        /// <summary>
        /// If a connection is still held when the window closes, it is released before the process
        /// exits.
        /// </summary>
        public void AppClosed(object sender, EventArgs e)
        {
            if(isEmbeddedFile)
                File.Delete(gFwFile);
            if (isDevConnected)
            {
                UpgDisconnectDevice();
                Environment.Exit(0);
            }
        }

        private void DetectTimer_Tick(object sender, EventArgs e)
        {
            // CheckDevice disconnects after listing, so this flag is normally false and each tick
            // rebuilds the list; it stays true only while an upgrade holds the connection.
            if (!isDevConnected)
            {
                CheckDevice();
            }
        }

        bool isDevConnected = false;
        bool isEmbeddedFile = false;

        /// <summary>
        /// Uses the first path returned by GetFiles for "*.bin"; with no match, fileName[0] throws,
        /// which is caught and reported as false, leaving gFwFile unchanged.
        /// </summary>
        private bool CheckUpgradeFile()
        {
            string path = Directory.GetCurrentDirectory();
            string[] fileName = Directory.GetFiles(path, "*.bin");

            try
            {
                FileInfo FwFileInfo = new FileInfo(fileName[0]);
                tbFwFile.Text = FwFileInfo.Name;
                gFwFile = fileName[0];
            }
            catch (Exception)
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Clears both panels before connecting, so a failed scan leaves them empty. Rows are
        /// numbered from 1, while versions are read by zero-based index; two devices give rows "1"
        /// and "2" with version entries 0 and 1.
        /// </summary>
        private bool CheckDevice()
        {
            spDevListDev.Children.Clear();
            spDevListVer.Children.Clear();

            ushort usDevCount = UpgConnectDevice();
            if (usDevCount == 0)
                return false;

            for (int i = 1; i < usDevCount + 1; i++)
            {
                Label lbDev = new Label();
                lbDev.Content = i.ToString();
                lbDev.HorizontalContentAlignment = HorizontalAlignment.Left;
                spDevListDev.Children.Add(lbDev);

                Label lbVer = new Label();
                lbVer.Content = UpgGetDeviceVersion(i-1);
                lbVer.HorizontalContentAlignment = HorizontalAlignment.Left;
                lbVer.BorderBrush = new SolidColorBrush(Colors.White);
                spDevListVer.Children.Add(lbVer);
            }

            // Released after every scan, so an upgrade must open its own connection.
            UpgDisconnectDevice();

            return true;
        }


        /// <summary>
        /// Returns 0 on a failed connect, leaving isDevConnected unchanged. A successful connect
        /// that finds no devices also returns 0 but sets the flag.
        /// </summary>
        private UInt16 UpgConnectDevice()
        {
            ushort count;
            int ret = HidDfu.hidDfuConnect(0x0A12, 0x1243, 0, 0xFF00, out count);
            if (HidDfuError(ret))
                return (0);

            isDevConnected = true;
            return (count);
        }

        private void UpgDisconnectDevice()
        {
            int ret = HidDfu.hidDfuDisconnect();
            HidDfuError(ret);

            isDevConnected = false;
        }

        /// <summary>
        /// The native call fills one string holding a ';'-separated version entry per device. This
        /// method picks entry dev_index and swaps commas for dots, so "1,2,3;4,5,6" with index 1
        /// yields "4.5.6". It returns null on a failed call or an index past the list.
        /// </summary>
        private string UpgGetDeviceVersion(int dev_index)
        {
            int ret;

            // Capacity of the StringBuilder handed to native code; verLen is then overwritten by
            // the out parameter.
            ushort verLen = 50;
            StringBuilder version = new StringBuilder(verLen);

            ret = HidDfu.hidDfuGetFirmwareVersions(version, out verLen, 0);
            if (HidDfuError(ret))
                return (null);

            Console.WriteLine("version: " + version);

            string[]  MultVerList = version.ToString().Split(';');
            string DevVer;

            if (dev_index < MultVerList.Length)
                DevVer = MultVerList[dev_index];
            else
                return (null);

            DevVer = DevVer.Replace(',', '.');

            return (DevVer);
        }

        private bool UpgSetFirmwareFile(string file)
        {
            int ret = HidDfu.hidDfuUpgradeBin(file);
            if (HidDfuError(ret))
                return (false);

            return (true);
        }

        /// <summary>
        /// Polls the native progress every 500 ms until it reports 100 or the connection flag
        /// drops, then returns the final native result code.
        /// </summary>
        int UpgWaitingComplete()
        {
            byte progress = 0;
            do
            {
                progress = HidDfu.hidDfuGetProgress();
                Console.WriteLine("static_cast: " + progress.ToString() + "% completed");

                // The bar shows progress plus one, so a reported 99 already displays 100.
                var percent = Math.Round(progress + 1.0, 4);
                // SetValue is sent through the bar's Dispatcher, so the bar is always updated on
                // its own thread.
                ProgressBar_Upg.Dispatcher.Invoke(new Action<DependencyProperty, object>(ProgressBar_Upg.SetValue), DispatcherPriority.Background, RangeBase.ValueProperty, percent);


                Thread.Sleep(500);

            }
            while ((progress != 100) && (isDevConnected == true));

            return HidDfu.hidDfuGetResult();
        }

        /// <summary>
        /// Runs connect, load file, wait, and disconnect in order. Each failure path restores the
        /// buttons, and every path after a successful connect disconnects. On success the device
        /// list is rescanned to show the new version.
        /// </summary>
        private void Button_Upgrade_Click(object sender, RoutedEventArgs e)
        {
            Button_Upgrade.Content = "Waiting...";
            Button_Upgrade.IsEnabled = false;
            btnRefresh.IsEnabled = false;

            if (UpgConnectDevice() == 0)
            {
                MessageBox.Show("No device found", "ERROR");
                Button_Upgrade.Content = "Upgrade";
                Button_Upgrade.IsEnabled = true;
                btnRefresh.IsEnabled = true;
                return;
            }

            if (!UpgSetFirmwareFile(gFwFile))
            {
                MessageBox.Show("Invalid upgrade file", "ERROR");
                UpgDisconnectDevice();
                Button_Upgrade.Content = "Upgrade";
                Button_Upgrade.IsEnabled = true;
                btnRefresh.IsEnabled = true;
                return;
            }

            if (UpgWaitingComplete() != (int)HidDfuError_e.HIDDFU_ERROR_NONE)
            {
                // The text comes from the native last-error pointer, read as an ANSI string.
                MessageBox.Show(Marshal.PtrToStringAnsi(HidDfu.hidDfuGetLastError()), "ERROR");
                UpgDisconnectDevice();
                Button_Upgrade.Content = "Upgrade";
                Button_Upgrade.IsEnabled = true;
                btnRefresh.IsEnabled = true;
                return;
            }

            UpgDisconnectDevice();
            MessageBox.Show("Upgrade successful", "SUCCESS");
            CheckDevice();
            Button_Upgrade.Content = "Upgrade";
            Button_Upgrade.IsEnabled = true;
            btnRefresh.IsEnabled = true;

        }

        /// <summary>
        /// Rechecks the firmware file and devices on demand; unlike startup, a missing file only
        /// warns and does not exit.
        /// </summary>
        private void btnRefresh_Click(object sender, RoutedEventArgs e)
        {
            if (!CheckUpgradeFile())
            {
                MessageBox.Show("Can not find Upgrade file", "Error");
            }

            if (!CheckDevice())
            {
                MessageBox.Show("Can not find device, please check usb connection", "ERROR");
            }
        }
    }
}
