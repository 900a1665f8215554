/*
 * Runs a one-shot firmware update for an attached device behind a WPF window. The update button,
 * or the constructor in aging mode, reads settings from info.ini beside the executable, checks
 * mains power and battery, then starts a BackgroundWorker that does all the device work off the UI
 * thread. The worker stops a fixed set of Windows services, finds the device through the Flash
 * calls with timed retries and reset runs, reads its firmware version, picks an image from the fw
 * folder, and flashes it on a separate thread while polling status and progress. Status codes,
 * versions and an end flag go to one registry key under HKLM, every step is appended to a
 * timestamped log under ProgramData, and services are restarted before the completion handler
 * shows a result page. Most state lives in instance fields shared by the UI handlers, the worker
 * and the update thread, so UpdateButton_Click must fill the ini-derived fields before
 * Worker_OnDoWork reads them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Management;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Input;
using System.Windows.Controls;
using System.Diagnostics;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Globalization;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;

namespace WELVINOR
{
    /// <summary>
    /// MainWindow.xaml 
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Win32 call that fills the struct below in place; because the struct is passed by ref,
        /// its field order and sizes have to match the native record exactly.
        /// </summary>
        [DllImport("kernel32")]
        static extern void GetSystemPowerStatus(ref _SYSTEM_POWER_STATUS systemPowerStatus);

        /// <summary>
        /// Managed mirror of the native power status record: four single-byte fields followed by
        /// two 32-bit counts, laid out sequentially by default so the by-ref call can write
        /// straight into it.
        /// </summary>
        public struct _SYSTEM_POWER_STATUS
        {
            /// <summary>
            /// Only the value 1 counts as plugged in for every check in this class; any other
            /// value, including the undefined one, blocks or delays the update.
            /// </summary>
            public byte ACLineStatus;

            /// BYTE->unsigned char  
            public byte BatteryFlag;

            /// BYTE->unsigned char  
            public byte BatteryLifePercent;

            /// BYTE->unsigned char  
            public byte Reserved1;

            /// DWORD->unsigned int  
            public int BatteryLifeTime;

            /// DWORD->unsigned int  
            public int BatteryFullLifeTime;
        }


        /// <summary>
        /// Folder of the running executable; paths are built as exepath + "info.ini" or exepath +
        /// "fw" with no separator added, so they rely on this value ending with one.
        /// </summary>
        string exepath = AppDomain.CurrentDomain.SetupInformation.ApplicationBase;
        /// <summary>
        /// BackgroundWorker looked up by key from the window's resources in the constructor; its
        /// progress reports are delivered back on the UI thread where it was created, which is how
        /// pbStatus gets updated.
        /// </summary>
        BackgroundWorker worker;

        /// <summary>
        /// Only tested in UpdateButton_Click, to return early while such a thread is alive.
        /// </summary>
        Thread flashthread;

        Thread checkacthread;
        Thread checkbatterythread;
        /// <summary>
        /// Thread running updatetask; the flash loop aborts and joins a still-alive one before
        /// starting a new one, so this class starts at most one image write at a time.
        /// </summary>
        Thread updatethread;
        Thread startservciethread;
        Thread barthread;
        /// <summary>
        /// Serialises Writelog, which is called from the UI thread, the worker thread and the
        /// update thread.
        /// </summary>
        readonly object logLock = new object();

        /// <summary>
        /// Holds a FlashDetails value for the probe that found the device, or -1 when none has
        /// succeeded; the flash steps and flashtask_binpath_checkversion branch on it.
        /// </summary>
        int venderID = -1;
        /// <summary>
        /// Shared by the detection loop (limit 5) and the flash retry loop (limit 10) and never
        /// reset between them; if detection needed 2 resets, the flash loop gets at most 8
        /// attempts.
        /// </summary>
        int ResetCount = 0;
        int flashnum = 0;
        /// <summary>
        /// Internal flash progress on its own scale: up to 50 while writing, 80 after the device
        /// reset, 95 once the device answers again, 100 at the end; it is separate from the bar
        /// value reported to the worker.
        /// </summary>
        int progress = 0;
        int progress_bar = 0;
        /// <summary>
        /// Last status code read from the device; 1 to 4 are the write stages and 0x80 is
        /// completion, as the switch in Worker_OnDoWork labels them.
        /// </summary>
        int tmpstatus = 0;
        /// <summary>
        /// beforestatus and beforepsnt keep the previous status and percentage, so errorcount is
        /// reset only when one of them actually changes.
        /// </summary>
        int beforestatus = 0;
        /// <summary>
        /// Counts polling rounds in which neither status nor percentage changed; above 20 the
        /// current flash attempt is abandoned as stalled.
        /// </summary>
        int errorcount = 0;
        int beforepsnt = 0;
        int device_pid = 0;
        int debug_form_ini = 0;
        /// <summary>
        /// Keyboard type from Flash.GetKBType, or fixed_KBType for a gamepad, replaced by -2 when
        /// no firmware version could be read; flashtask_binpath matches image names against it.
        /// </summary>
        int result = 0;
        /// <summary>
        /// InitialSuccess ends the detection loop, isLatestVersion skips flashing, and flashSuccess
        /// ends the flash retry loop and selects the success page.
        /// </summary>
        bool InitialSuccess = false;
        bool isLatestVersion = false;
        bool flashSuccess = false;
        bool M_InitialSuccess = false;
        bool M_isLatestVersion = false;
        bool M_flashSuccess = false;
        /// <summary>
        /// Board product name from WMI; its leading characters are matched against the SKU part of
        /// image names, and it is inserted into ODM version strings by Odm_version_workaround.
        /// </summary>
        string Productname = "";
        string logpath = "";
        string logname = "";
        /// <summary>
        /// Version text read from the device before flashing; new_fwversion holds the one read
        /// after the device reconnects.
        /// </summary>
        string fwverion = "";
        string new_fwversion = "";
        string backup_FW_version = "";
        /// <summary>
        /// Full path of the chosen image, or one of the marker strings "Already latest version" or
        /// "No file found!!" that the selection methods return instead of a path.
        /// </summary>
        string path = "";
        string M_path = "";
        string Aging_path = "";
        string main_bin_name = "";
        bool GAMEPAD_DEVICE = false;
        bool ForceUpdate_Main = false;
        bool AgingMode = false;
        bool ForceUpdate = false;
        CommonFunctions common = new CommonFunctions();
        /// <summary>
        /// Number of leading SKU characters compared; overwritten by the first digit of the ini
        /// "SKU name" entry, so "5" keeps the default of 5.
        /// </summary>
        int sku_compare_number = 5;
        /// <summary>
        /// Keyboard type assumed for gamepad devices, since GetKBType is not called for them.
        /// </summary>
        int fixed_KBType = 3;
        /// <summary>
        /// Cleared by UpdateButton_Click when the PC is off mains power or below 20% battery; the
        /// worker then waits for mains power before anything else.
        /// </summary>
        bool Energy = true;
        /// <summary>
        /// Set from the first three letters of the ini vendor entry; a value other than "OEM" or
        /// "ODM" leaves the default true. ODM devices get the version rewrite and a stricter
        /// success rule after flashing.
        /// </summary>
        bool IsOemDevice = true;
        bool ODM_WORKAROUND = true;
        bool FirstUpdate = true;

        /// <summary>
        /// Hides every status text and the progress bar, creates the log folder and an empty log
        /// named with the start time to the second, then reads the aging flag from info.ini. In
        /// aging mode it raises the update button's Click event itself, so the whole update starts
        /// without user input while the window is still being constructed.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();

            //~~~~~Disable~~~~~
            TextUpdating.Visibility = Visibility.Hidden;
            TextWarning.Visibility = Visibility.Hidden;
            pbStatus.Visibility = Visibility.Hidden;
            TextSupport.Visibility = Visibility.Hidden;
            TextCheckFolder.Visibility = Visibility.Hidden;
            TextSupportApp.Visibility = Visibility.Hidden;
            TextCheckBattery.Visibility = Visibility.Hidden;
            //~~~~~~~~~~~~~~~~~~

            worker = (BackgroundWorker)this.FindResource("Worker");
            //create log folder and file
            logpath = @"C:\ProgramData\BRIVERIA\CymeVioLog";
            // The name starts with a backslash so it can be appended straight to logpath; every
            // Writelog call in this class passes logpath + logname.
            logname = @"\ROGKBFWUpdateTool_" + DateTime.Now.ToString("yyyyMMddHHmmss") + ".log";
            Directory.CreateDirectory(logpath);
            // File.Create returns an open stream; closing it at once lets Writelog reopen the file
            // in append mode on every call.
            File.Create(logpath + logname).Close();

            // Only the first character of the ini value is tested, so any value starting with "1"
            // enables aging mode; an empty value makes Substring throw.
            if (common.readversionini("Aging mode", exepath + @"info.ini").Substring(0, 1) == "1")
            {
                AgingMode = true;
            }
            Writelog(logpath + logname, "AgingMode =" + AgingMode.ToString());

            if (AgingMode == true)
            {
                // RaiseEvent runs UpdateButton_Click synchronously here, after
                // InitializeComponent, so every control it touches already exists.
                this.UpdateButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }
        }


        /// <summary>
        /// Hides the current page completely, Collapsed so it takes no layout space, and shows the
        /// next one pinned at the canvas origin; the Canvas offsets only take effect when the grid
        /// sits in a Canvas.
        /// </summary>
        private void switchPage(Grid preGrid, Grid nextGrid)
        {
            preGrid.Visibility = Visibility.Collapsed;
            Canvas.SetLeft(nextGrid, 0);
            Canvas.SetTop(nextGrid, 0);
            nextGrid.Visibility = Visibility.Visible;
            nextGrid.BringIntoView();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Ends the application without writing the registry end flag, unlike the close buttons
            // on the result pages.
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Prepares and launches the update: sets EndFlag "0" and status "6", logs and parses the
        /// info.ini settings into fields, reads the board product name, checks power, then starts
        /// the worker. The parsing must happen here because Worker_OnDoWork only reads the fields
        /// filled in by this handler.
        /// </summary>
        private void UpdateButton_Click(object sender, RoutedEventArgs e)
        {
            write_endflag("0");
            UpdateButton.Visibility = Visibility.Hidden;
            pbStatus.Visibility = Visibility.Visible;
            writefw_status("6");
            Writelog(logpath + logname, "---------------info.ini-------------- ");
            // Each ini entry is logged before it is parsed below, so a malformed value that throws
            // still leaves its raw text in the log.
            Writelog(logpath + logname, "Tool Version : " + common.readversionini("Version", exepath + @"info.ini"));
            Writelog(logpath + logname, "Device PID : " + common.readversionini("PID", exepath + @"info.ini"));
            Writelog(logpath + logname, "Device Verdor : " + common.readversionini("Verdor", exepath + @"info.ini"));
            Writelog(logpath + logname, "SKU name num : " + common.readversionini("SKU name", exepath + @"info.ini"));
            Writelog(logpath + logname, "Gamepad : " + common.readversionini("Gamepad device", exepath + @"info.ini"));
            Writelog(logpath + logname, "Force update : " + common.readversionini("Force update", exepath + @"info.ini"));
            Writelog(logpath + logname, "Aging mode : " + common.readversionini("Aging mode", exepath + @"info.ini"));

            // Characters 2 to 5 of the PID entry are read as hexadecimal; for example "ZZ1A2B"
            // gives "1A2B", which is 6699. An entry shorter than six characters makes Substring
            // throw.
            string number = common.readversionini("PID", exepath + @"info.ini").Substring(2, 4);

            device_pid = Convert.ToInt32(number, 16);

            // Only the first three letters decide the vendor path, so "ODM" followed by anything
            // still selects ODM handling.
            string verdor_check = common.readversionini("Verdor", exepath + @"info.ini").Substring(0, 3);

            if (verdor_check == "OEM")
            {
                IsOemDevice = true;
            }
            else if (verdor_check == "ODM")
            {
                IsOemDevice = false;
            }

            string sku_name_ini = common.readversionini("SKU name", exepath + @"info.ini").Substring(0, 1);
            // The first character must be a digit, otherwise Int16.Parse throws; it becomes the
            // number of characters compared in the SKU match.
            sku_compare_number = Int16.Parse(sku_name_ini);

            // A gamepad device skips the keyboard type query and the reset executable.
            if (common.readversionini("Gamepad device", exepath + @"info.ini").Substring(0, 1) == "1")
            {
                GAMEPAD_DEVICE = true;
            }

            string debug = common.readversionini("Debug", exepath + @"info.ini").Substring(0, 1);
            debug_form_ini = Int16.Parse(debug);

            // The worker can also turn ForceUpdate on later, when only the fallback probe finds
            // the device.
            if (common.readversionini("Force update", exepath + @"info.ini").Substring(0, 1) == "1")
            {
                ForceUpdate = true;
            }

            Writelog(logpath + logname, "---------------windows-------------- ");
            CultureInfo ci = CultureInfo.CurrentCulture;
            Writelog(logpath + logname, "Current Culture: " + ci.Name);

            ManagementClass mc = new ManagementClass("Win32_BaseBoard");
            // When WMI returns several baseboard instances the last one wins; a missing Product
            // property is recorded as "N/A".
            foreach (ManagementObject mo in mc.GetInstances())
            {
                Productname = mo["Product"] == null ? "N/A" : mo["Product"].ToString();
            }
            Writelog(logpath + logname, "Product Name : " + Productname);

            if (flashthread != null && flashthread.IsAlive == true)
            {
                return;
            }

            Writelog(logpath + logname, "GetOSVer: " + GetOSVer());
            Version osver = new Version(GetOSVer());
            Version WindowsVer = new Version("10.0");

            Writelog(logpath + logname, "---------------tool start-------------- ");

            //ACPower Status
            _SYSTEM_POWER_STATUS sps = new _SYSTEM_POWER_STATUS();
            GetSystemPowerStatus(ref sps);
            //sps.ACLineStatus
            //=0 using battery
            //=1 power cord enable
            //=255 undefined


            //check AC line
            if (sps.ACLineStatus != 1)
            {
                // On battery or an undefined line status the warning is shown and the button
                // hidden, but the worker is still started below and waits on its own thread.
                Writelog(logpath + logname, "Ensure that your computer is plugged to a power source.");
                Energy = false;
                TextWarning.Visibility = Visibility.Visible;
                UpdateButton.Visibility = Visibility.Hidden;
            }

            //check power life power
            if (sps.BatteryLifePercent < 20)
            {
                // Low charge only clears Energy; the worker's wait loop checks the line status
                // alone, so plugging in is enough to continue even if the charge stays below 20%.
                Writelog(logpath + logname, "Remaining battery power is less than 20%.");
                Energy = false;
                TextCheckBattery.Visibility = Visibility.Visible;
                UpdateButton.Visibility = Visibility.Hidden;
            }
            // Started in every case, including after a failed power check, so that any waiting
            // happens on the worker thread and the window stays responsive.
            worker.RunWorkerAsync(pbStatus);
        }

        /// <summary>
        /// Lets the user drag the borderless window from any point; DragMove throws if the button
        /// is already released when it runs, and the empty catch drops that.
        /// </summary>
        private void window_MouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
            {
                try
                {
                    DragMove();
                }
                catch
                {
                }
            }
        }

        private void checkbatterytask()
        {
            TextWarning.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Runs the whole update on the worker thread in a fixed order: wait for mains power, stop
        /// the services, find the device, read its version, choose an image, flash with retries,
        /// record the result, restart the services, then request cancellation so the worker can
        /// finish as cancelled. Every UI change goes through the Dispatcher because this method is
        /// not on the UI thread. Early returns on a missing image or a failed flash restart the
        /// services and show the fail page themselves.
        /// </summary>
        private void Worker_OnDoWork(object sender, DoWorkEventArgs e)
        {
            Writelog(logpath + logname, "Energy: " + Energy.ToString());

            if (Energy == false)
            {
                byte ac = 0;

                // Polls the line status every 3 s until it reads 1; there is no timeout, so the
                // worker waits for as long as the PC stays on battery.
                do
                {
                    _SYSTEM_POWER_STATUS sps = new _SYSTEM_POWER_STATUS();
                    GetSystemPowerStatus(ref sps);
                    //sps.ACLineStatus
                    //=0 using battery
                    //=1 power cord enable
                    //=255 undefined
                    ac = sps.ACLineStatus;
                    System.Threading.Thread.Sleep(3000);
                }
                while (ac != 1);

                Energy = true;

                Writelog(logpath + logname, "[Initialize] Energy: " + Energy.ToString());

                // BeginInvoke is needed because this runs on the worker thread; both warnings are
                // cleared even though only the line status was rechecked.
                TextWarning.Dispatcher.BeginInvoke(new Action(() =>
                {
                    TextWarning.Visibility = Visibility.Hidden;
                    TextCheckBattery.Visibility = Visibility.Hidden;
                }), null);
            }

            Thread.Sleep(1000);

            progress = 20;
            // First bar step: 1 of 8 gives 0.125, reported as 12 percent.
            progress_bar_management(1, 8);

            Writelog(logpath + logname, "[Initialize] Start Flash : " + DateTime.Now.ToString("yyyyMMddHHmmss"));
            venderID = -1;

            if (GAMEPAD_DEVICE == true)
            {
                result = fixed_KBType;
            }

            else
            {
                result = Flash.GetKBType(device_pid);
            }

            Writelog(logpath + logname, "[Initialize] GetKBType : " + result.ToString());

            // The services are stopped before the device is touched and started again on each exit
            // path below; each one is checked for existence first, so only installed services are
            // touched.
            if (serviceExists("ArmouryCrateSEService") == true)
                net_stopservice("ArmouryCrateSEService");

            if (serviceExists("ArmouryCrateService") == true)
                net_stopservice("ArmouryCrateService");

            if (serviceExists("ROG Live Service") == true)
                net_stopservice("ROG Live Service");

            if (serviceExists("LightingService") == true)
                net_stopservice("LightingService");

            if (serviceExists("ArmouryCrateControlInterface") == true)
                net_stopservice("ArmouryCrateControlInterface");

            Flash objFlash = new Flash();
            // The battery level is only logged here; it does not affect the flow.
            Writelog(logpath + logname, "[Initialize] Battery Power Level : " + objFlash.battery().ToString());

            // Detection loop: while no device is found and ResetCount is below 5, try the first
            // probe, then the fallback probe if needed, and run the reset executable before the
            // next round.
            while (ResetCount < 5 && InitialSuccess == false)
            {
                // The probe runs on a pool task so the loop can stop waiting after 20 s; Wait
                // returns false on timeout, and the task may keep running in the background.
                Task<bool> task_GetBriveriaDevice = Task.Run(() => Flash.OEM_GetBRIVERIADevice(20, device_pid));
                Writelog(logpath + logname, "[Initialize] task_GetBriveriaDevice.Status:" + task_GetBriveriaDevice.Status.ToString());

                // Result is read only after Wait succeeded, so it does not block again here.
                if (task_GetBriveriaDevice.Wait(TimeSpan.FromSeconds(20)))
                {
                    Writelog(logpath + logname, "[Initialize] task_GetBriveriaDevice.Result:" + task_GetBriveriaDevice.Result.ToString());

                    if (task_GetBriveriaDevice.Result == true)
                    {
                        venderID = (int)FlashDetails.OEM;
                        Writelog(logpath + logname, "[Initialize] GetBRIVERIADevice");
                        InitialSuccess = true;
                    }

                    else
                    {
                        venderID = -1;
                        Writelog(logpath + logname, "[Initialize] GetBRIVERIADevice fail");
                    }
                }

                else
                {
                    venderID = -1;
                    Writelog(logpath + logname, "[Initialize] GetBRIVERIADevice timeout");
                }

                // Dispose throws on a task that has not finished, which is the timeout case; the
                // catch turns that into a log line instead of ending the worker.
                try
                {
                    task_GetBriveriaDevice.Dispose();
                }
                catch (Exception)
                {
                    Writelog(logpath + logname, "[Initialize] GetBRIVERIADevice fail dispose");
                }

                // Fallback probe, used only when the first probe did not identify the device;
                // success sets venderID to I2load, which later forces an update without a version
                // comparison.
                if (venderID != (int)FlashDetails.OEM)
                {
                    Task<bool> task_GetITEDevice = Task.Run(() => Flash.OEM_GetITEDevice(20));
                    if (task_GetITEDevice.Wait(TimeSpan.FromSeconds(20)))
                    {
                        if (task_GetITEDevice.Result == true)
                        {
                            venderID = (int)FlashDetails.I2load;
                            Writelog(logpath + logname, "[Initialize] GetITEDevice");
                            InitialSuccess = true;
                        }

                        else
                        {
                            venderID = -1;
                            Writelog(logpath + logname, "[Initialize] GetITEDevice fail");
                        }
                    }

                    else
                    {
                        venderID = -1;
                        Writelog(logpath + logname, "[Initialize] GetITEDevice timeout");
                    }

                    try
                    {
                        task_GetITEDevice.Dispose();
                    }
                    catch (Exception)
                    {
                        Writelog(logpath + logname, "[Initialize] GetFWVersion fail dispose");
                    }
                }

                if (InitialSuccess == false)
                {
                    // A failed round runs the reset executable (skipped for gamepad devices) and
                    // counts toward the shared ResetCount limit.
                    runResetExe();
                    ResetCount++;
                    Writelog(logpath + logname, "[Initialize] reset ic");
                }
            }

            //~~~~~~~~~~~~~~~~~~~~~~~~~~~~~

            if (venderID == (int)FlashDetails.OEM)
            {
                // Fixed 100-byte buffer for the version text; trailing NUL bytes are stripped
                // after ASCII decoding.
                byte[] buf = new byte[100];

                Task task_GetFWVersion = Task.Run(() =>
                {
                    Flash.OEM_GetFWVersion(buf);
                });
                if (task_GetFWVersion.Wait(TimeSpan.FromSeconds(20)))
                {
                    fwverion = Encoding.ASCII.GetString(buf);
                    fwverion = fwverion.Replace("\0", String.Empty);

                    // ODM devices get the board product name inserted into the version string
                    // before any checks; see Odm_version_workaround.
                    if (ODM_WORKAROUND == true && IsOemDevice == false)
                    {
                        fwverion = Odm_version_workaround(fwverion);
                    }

                    if (IsOemDevice == true)
                    {
                        // For OEM devices the version is reread up to 5 times until it looks
                        // valid; each retry reprobes the device and reads again into the same
                        // buffer.
                        for (int i = 5; i > 0; i--)
                        {
                            // The checks are joined by OR, so one is enough: a first character
                            // 'F', a second 'G' or a third 'A' on a string longer than 2; "FXYZ"
                            // passes on its first character alone.
                            if (fwverion.Length > 2 && (fwverion[0] == 'F' || fwverion[1] == 'G' || fwverion[2] == 'A'))
                            {
                                break;
                            }

                            Task<bool> task_GetBriveriaDevice = Task.Run(() => Flash.OEM_GetBRIVERIADevice(20, device_pid));
                            if (task_GetBriveriaDevice.Wait(TimeSpan.FromSeconds(20)))
                            {
                                if (task_GetBriveriaDevice.Result == true)
                                {
                                    venderID = (int)FlashDetails.OEM;
                                    Writelog(logpath + logname, "[Initialize] GetBRIVERIADevice");
                                    InitialSuccess = true;
                                }

                                else
                                {
                                    venderID = -1;
                                    Writelog(logpath + logname, "[Initialize] GetBRIVERIADevice fail");
                                }
                            }

                            // The retry read only replaces fwverion when it finishes within 20 s;
                            // a timeout leaves the previous value for the next check.
                            task_GetFWVersion = Task.Run(() =>
                            {
                                Flash.OEM_GetFWVersion(buf);
                            });

                            if (task_GetFWVersion.Wait(TimeSpan.FromSeconds(20)))
                            {
                                fwverion = Encoding.ASCII.GetString(buf);
                                fwverion = fwverion.Replace("\0", String.Empty);
                            }
                        }
                    }

                    // The version read before flashing is saved under the "FW version" value
                    // whether or not the checks above passed.
                    record_nkeyinfo_to_registry(fwverion, 1);    //record FW version to registry

                    Writelog(logpath + logname, "[Initialize] Get FW Version : " + fwverion);

                    buf = null;
                }

                else
                {
                    // A timed-out first read clears venderID, so neither the OEM nor the fallback
                    // flash branch applies and the image choice runs with an empty version.
                    venderID = -1;
                    Writelog(logpath + logname, "[Initialize] GetFWVersion Timeout");
                }
                try
                {
                    task_GetFWVersion.Dispose();
                }
                catch (Exception)
                {
                    Writelog(logpath + logname, "[Initialize] GetFWVersion fail dispose");
                }
            }

            //~~~~~~~~~~~~~~~~~~~~~~~~~~~~~
            if (venderID == (int)FlashDetails.I2load)
            {
                // A device found only by the fallback probe always uses the image picked by
                // FindFileforForceUpdate, with no version or SKU comparison.
                ForceUpdate = true;
                Writelog(logpath + logname, "[Initialize] Force Update On");
            }

            // An empty version makes result -2, which skips the version-matching branch of
            // flashtask_binpath and leaves only its name-based pass.
            if (fwverion == "")
            {
                result = -2;
                Writelog(logpath + logname, "[Initialize] fwverion Null");
            }


            //get file path

            Writelog(logpath + logname, "[Initialize] Get path");
            Writelog(logpath + logname, "[Initialize] result :" + result.ToString());
            Writelog(logpath + logname, "[Initialize] Productname :" + Productname);

            if (ForceUpdate == true)
            {
                Writelog(logpath + logname, "[Initialize] ForceUpdate");
                // Picks the last F0NK or FGA image found in the folder, whatever its version.
                path = FindFileforForceUpdate();
                Writelog(logpath + logname, "[Initialize] Path :" + path);
            }


            else
            {
                Writelog(logpath + logname, "[Initialize] Productname :" + Productname);
                // Returns a path or a marker string; the marker "Already latest version" is what
                // skips flashing.
                path = flashtask_binpath(result, Productname, fwverion);
                Writelog(logpath + logname, "[Initialize] Path :" + path);

                if (path == "Already latest version")
                {
                    isLatestVersion = true;
                }

                // Drops the last character of the product name after the image choice, so
                // Odm_version_workaround applied to the new version later inserts the shortened
                // name; this happens only outside force update.
                Productname = Productname.Remove(Productname.Length - 1);
            }

            //~~~~~~~~~~~~~~~~~~~~~~~~~~~~~

            if (path == "Already latest version" && GAMEPAD_DEVICE == false)
            {
                // For non-gamepad devices the current version is recorded as both full and short
                // current version and status "4" is written. A gamepad with the same marker also
                // skips flashing, because isLatestVersion was already set above, but writes none
                // of these values.
                isLatestVersion = true;
                flashtask_writeregistry("", fwverion);

                System.Console.WriteLine("Already latest version");
                Writelog(logpath + logname, "[Initialize] Already latest version!!");
                writefw_status("4");

            }

            if (isLatestVersion == false)
            {
                Writelog(logpath + logname, "[Initialize] !isLatestVersion ");

                // A missing image, including the "No file found!!" marker, which is not a file,
                // ends the run: services restarted, status "3", fw folder deleted, fail page
                // shown. The worker then completes normally, so Worker_OnRunWorkerCompleted also
                // runs and selects the fail page again.
                if (File.Exists(path) == false)
                {
                    Writelog(logpath + logname, "[Initialize] FW file not exist!!");

                    if (serviceExists("LightingService") == true)
                        net_startservice("LightingService");

                    if (serviceExists("ROG Live Service") == true)
                        net_startservice("ROG Live Service");

                    if (serviceExists("ArmouryCrateService") == true)
                        net_startservice("ArmouryCrateService");

                    if (serviceExists("ArmouryCrateSEService") == true)
                        net_startservice("ArmouryCrateSEService");

                    if (serviceExists("ArmouryCrateControlInterface") == true)
                        net_startservice("ArmouryCrateControlInterface");

                    writefw_status("3");
                    delete_fw_file();
                    // Invoke, unlike BeginInvoke, waits until the page has switched before the log
                    // line and the return.
                    Dispatcher.Invoke(() => switchPage(Page1, Page2));      //fail
                    Writelog(logpath + logname, "swithchPage2");
                    return;
                }
                //~~~~~~~~~~~~~~~~UPDATE~~~~~~~~~~~~~~~~~

                while (ResetCount < 10 && flashSuccess == false)
                {
                    // Only attempts after the first reprobe the device, passing 360 instead of 20
                    // and waiting up to 190 s for each probe.
                    if (ResetCount > 0)
                    {
                        Task<bool> task_GetBriveriaDevice2 = Task.Run(() => Flash.OEM_GetBRIVERIADevice(360, device_pid));
                        if (task_GetBriveriaDevice2.Wait(TimeSpan.FromSeconds(190)))
                        {
                            if (task_GetBriveriaDevice2.Result == true)
                            {
                                venderID = (int)FlashDetails.OEM;
                                Writelog(logpath + logname, "[UpdateFW] GetBRIVERIADevice");
                                InitialSuccess = true;
                            }

                            else
                            {
                                venderID = -1;
                                Writelog(logpath + logname, "[UpdateFW] GetBRIVERIADevice fail");
                            }
                        }

                        else
                        {
                            venderID = -1;
                            Writelog(logpath + logname, "[UpdateFW] GetBRIVERIADevice timeout");
                        }

                        try
                        {
                            task_GetBriveriaDevice2.Dispose();
                        }
                        catch (Exception)
                        {
                            Writelog(logpath + logname, "[UpdateFW] GetBRIVERIADevice fail dispose");
                        }

                        if (venderID != (int)FlashDetails.OEM)
                        {
                            Task<bool> task_GetITEDevice = Task.Run(() => Flash.OEM_GetITEDevice(360));
                            if (task_GetITEDevice.Wait(TimeSpan.FromSeconds(190)))
                            {
                                if (task_GetITEDevice.Result == true)
                                {
                                    venderID = (int)FlashDetails.I2load;
                                    Writelog(logpath + logname, "[UpdateFW] GetITEDevice");
                                    InitialSuccess = true;
                                }

                                else
                                {
                                    venderID = -1;
                                    Writelog(logpath + logname, "[UpdateFW] GetITEDevice fail");
                                }
                            }

                            else
                            {
                                Writelog(logpath + logname, "[UpdateFW] GetITEDevice timeout");

                            }

                            try
                            {
                                task_GetITEDevice.Dispose();
                            }
                            catch (Exception)
                            {
                                Writelog(logpath + logname, "[UpdateFW] GetITEDevice fail dispose");
                            }
                        }
                    }
                    //~~~~~~~~~~~~~~~~~~~~~
                    TextUpdating.Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TextUpdating.Visibility = Visibility.Visible;
                    }), null);
                    // Bar step 2 of 8, 25 percent, is reported before the device check, so it
                    // appears even when no device was found this round.
                    progress_bar_management(2, 8);

                    //~~~~~~~~~~~~~~~~~~~~~~~
                    Writelog(logpath + logname, "[UpdateFW] venderID :" + venderID.ToString());

                    // Without an identified device this round flashes nothing and falls straight
                    // through to the failure count at the end of the loop.
                    if (venderID == (int)FlashDetails.OEM || venderID == (int)FlashDetails.I2load)
                    {
                        Writelog(logpath + logname, "[UpdateFW] ===== Start Flash =====");
                        flashnum++;

                        Writelog(logpath + logname, "[UpdateFW] OEM_PreupdateStatus in");

                        // The pre-update status is read up to 3 times, 2 s apart, until it differs
                        // from "0"; its final value is only logged, and flashing starts either
                        // way.
                        int count = 0;
                        string flashstatus = "0";
                        while (count < 3 && flashstatus.Equals("0"))
                        {
                            try
                            {
                                byte[] pstatus = new byte[5];
                                Flash.OEM_PreupdateStatus(pstatus);
                                // The 5-byte reply is decoded as ASCII with NULs removed, so a
                                // reply of "1" followed by four zero bytes becomes "1".
                                flashstatus = System.Text.Encoding.ASCII.GetString(pstatus);
                                flashstatus = flashstatus.Replace("\0", String.Empty);
                            }
                            catch (Exception)
                            {
                                Writelog(logpath + logname, "[UpdateFW] pusstatus Fail");
                            }

                            Thread.Sleep(2000);
                            count++;
                        }

                        Writelog(logpath + logname, "[UpdateFW] OEM_PreupdateStatus out : " + flashstatus);

                        Writelog(logpath + logname, "[UpdateFW] Start Flash");

                        if (updatethread != null && updatethread.IsAlive == true)
                        {
                            updatethread.Abort();
                            updatethread.Join();
                            Writelog(logpath + logname, "[UpdateFW] updatethread");
                        }

                        if (updatethread == null || updatethread.IsAlive == false)
                        {
                            // The image is written by updatetask on its own thread while this
                            // thread polls status and percentage; the 1 s pause gives the write
                            // time to begin before the first poll.
                            updatethread = new System.Threading.Thread(() => updatetask(path));  //startwork
                            updatethread.Start();
                            Writelog(logpath + logname, "[UpdateFW] updatethread.Start");
                            System.Threading.Thread.Sleep(1000);
                        }


                        // Both are reset so values from a previous attempt cannot end the polling
                        // loop early.
                        progress = 0;
                        tmpstatus = 0;

                        int tmpprogress = 0;
                        int m = 0;
                        int n = 0;
                        // Polling ends when progress reaches 50 on completion, after 200 rounds,
                        // or when the stall check breaks out.
                        while (progress >= 0 && progress < 50 && n < 200)
                        {
                            n++;

                            Task<int> task_OEM_FlashStatus = Task.Run(() => Flash.OEM_FlashStatus());
                            if (task_OEM_FlashStatus.Wait(TimeSpan.FromSeconds(20)))
                            {
                                tmpstatus = task_OEM_FlashStatus.Result;

                                // A new status code means the device is still moving, so the stall
                                // counter starts over.
                                if (tmpstatus != beforestatus)
                                {
                                    errorcount = 0;
                                    Writelog(logpath + logname, "[UpdateFW] errorcount = 0");
                                }

                                beforestatus = tmpstatus;
                                Writelog(logpath + logname, "[UpdateFW] tmpstatus : " + tmpstatus.ToString());
                            }

                            else
                            {
                                venderID = -1;
                                Writelog(logpath + logname, "[UpdateFW] OEM_FlashStatus timeout");
                            }

                            try
                            {
                                task_OEM_FlashStatus.Dispose();
                            }
                            catch (Exception)
                            {
                                Writelog(logpath + logname, "[UpdateFW] OEM_FlashStatus fail dispose");
                                break;
                            }

                            // Status 0 is idle: wait 2 s and poll again. The continue skips the
                            // stall counter, so an idle device uses up rounds of the 200 but never
                            // trips the errorcount limit.
                            switch (tmpstatus)
                            {
                                case 0: //IDLE
                                    Thread.Sleep(2000);
                                    continue;
                                default:
                                    break;
                            }

                            Thread.Sleep(100);

                            if (tmpstatus > 0)
                            {
                                // Only the four stage codes and completion read a percentage;
                                // other nonzero codes go straight to the stall counter.
                                if (tmpstatus == 1 || tmpstatus == 2 || tmpstatus == 3 || tmpstatus == 4 || tmpstatus == 0x80) //Erase, Check, Program, Verify, Complete
                                {
                                    Task<int> task_OEM_FlashProgress = Task.Run(() => Flash.OEM_FlashProgress(tmpstatus));
                                    if (task_OEM_FlashProgress.Wait(TimeSpan.FromSeconds(20)))
                                    {
                                        tmpprogress = task_OEM_FlashProgress.Result;

                                        // A changed percentage within the same stage also counts
                                        // as movement and resets the stall counter.
                                        if (beforepsnt != tmpprogress)
                                        {
                                            errorcount = 0;
                                            Writelog(logpath + logname, "[UpdateFW-1] errorcount = 0");
                                        }

                                        beforepsnt = tmpprogress;
                                        Writelog(logpath + logname, "[UpdateFW] tmpstatus / tmpprogress : " + tmpstatus.ToString() + " / " + tmpprogress.ToString());
                                    }

                                    else
                                    {
                                        venderID = -1;
                                        Writelog(logpath + logname, "[UpdateFW] OEM_FlashProgress timeout");
                                    }

                                    try
                                    {
                                        task_OEM_FlashProgress.Dispose();
                                    }
                                    catch (Exception)
                                    {
                                        Writelog(logpath + logname, "[UpdateFW] OEM_FlashProgress fail dispose");
                                        break;
                                    }

                                    switch (tmpstatus)
                                    {
                                        case 1://Erase                        
                                            m = 5;
                                            Console.WriteLine("Erase");
                                            Writelog(logpath + logname, "[UpdateFW] Erase : " + tmpprogress.ToString());
                                            break;
                                        case 2://Check                       
                                            m = 10;
                                            Console.WriteLine("Check");
                                            Writelog(logpath + logname, "[UpdateFW] Check : " + tmpprogress.ToString());
                                            break;
                                        case 3://Program
                                            m = 15;
                                            Console.WriteLine("Program");
                                            Writelog(logpath + logname, "[UpdateFW] Program : " + tmpprogress.ToString());
                                            break;
                                        case 4://Verify
                                            m = 40;
                                            Console.WriteLine("Verify");
                                            Writelog(logpath + logname, "[UpdateFW] Verify : " + tmpprogress.ToString());
                                            break;
                                        case 0x80://Complete
                                            Console.WriteLine("Complete");
                                            Writelog(logpath + logname, "[UpdateFW] Complete");
                                            break;
                                        default:
                                            Writelog(logpath + logname, "[UpdateFW] default : " + tmpprogress.ToString());
                                            continue;
                                    }

                                    // Maps the stage percentage onto 0 to 50: integer division by
                                    // 20 turns 0–100 into 0–5, plus the stage base m. Program at
                                    // 60 percent gives 60 / 20 + 15 = 18; Verify at 100 gives 5 +
                                    // 40 = 45. For completion m still holds the previous stage's
                                    // base, but the result is replaced with 50 just below.
                                    progress = tmpprogress / 20 + m;

                                    if (tmpstatus == 0x80)
                                    {
                                        progress = 50;
                                        Writelog(logpath + logname, "[UpdateFW] tmpstatus 0x80");
                                    }
                                    else
                                    {
                                        // Bar steps: 3 of 8 (37 percent) for any valid stage
                                        // progress, then 4 of 8 (50) for 15 to 39 and 5 of 8 (62)
                                        // for 40 to 49; with the Program base of 15, the bar moves
                                        // to step 4 as soon as programming starts.
                                        if (progress > 0 && progress < 50)
                                        {
                                            Thread.Sleep(1000);
                                            progress_bar_management(3, 8);
                                            Writelog(logpath + logname, "[UpdateFW] progress :" + progress.ToString());

                                            if (progress >= 15 && progress < 40)
                                            {
                                                progress_bar_management(4, 8);
                                            }
                                            else if (progress >= 40 && progress < 50)
                                            {
                                                progress_bar_management(5, 8);
                                            }
                                        }
                                        else
                                        {
                                            Console.WriteLine("Progress fail : " + progress.ToString());
                                            Writelog(logpath + logname, "[UpdateFW] Progress fail : " + progress.ToString());

                                        }

                                        Console.WriteLine("Progress : " + progress.ToString());
                                    }
                                }
                            }

                            // More than 20 rounds without change abandon this attempt; venderID -1
                            // skips the reset steps below, so the attempt counts as failed.
                            if (errorcount > 20)
                            {
                                Writelog(logpath + logname, "[UpdateFW] errorcount > 20");
                                venderID = -1;
                                n = 100;    //force to fail step
                                break;
                            }

                            // The counter grows every polled round and is cleared only when status
                            // or percentage changes, so it measures consecutive rounds without
                            // change.
                            errorcount++;
                            Thread.Sleep(1000);
                        }

                        // Only logged; whether the attempt succeeded is decided after the device
                        // is reset and reconnects.
                        if (tmpstatus == 0x80)
                        {
                            Writelog(logpath + logname, "[UpdateFW] Step1 Flash Success");
                            Writelog(logpath + logname, "[UpdateFW] venderID :" + venderID.ToString());
                        }
                        else
                        {
                            Writelog(logpath + logname, "[UpdateFW] Step1 Flash Fail");
                        }

                        // Reset and reconnect only when the device is still identified; a timeout
                        // or stall above set venderID to -1 and leads straight to the failure
                        // count.
                        if (venderID == (int)FlashDetails.OEM)      
                        {
                            Task task_OEM_FlashReset = Task.Run(() =>
                            {
                                Flash.OEM_FlashReset();
                            });

                            if (task_OEM_FlashReset.Wait(TimeSpan.FromSeconds(20)))
                            {
                                Writelog(logpath + logname, "[UpdateFW] OEM_FlashReset");

                                progress = 80;
                                progress_bar_management(6, 8);
                                Console.WriteLine("OEM_GetDevice");


                                // Waits for the device to reappear after reset, probing and then
                                // sleeping 4 s. progress stays 80 until the probe succeeds, so the
                                // progress == 95 exit is not reached first, and the loop repeats
                                // until the device answers.
                                do
                                {
                                    if (Flash.OEM_GetBRIVERIADevice(20, device_pid) == true)
                                    {
                                        byte[] buf = new byte[100];
                                        Writelog(logpath + logname, "[UpdateFW] OEM_Get Device");
                                        Flash.OEM_GetFWVersion(buf);
                                        System.Threading.Thread.Sleep(2000);
                                        // The version is decoded from the buffer only after a 2 s
                                        // pause following the read call.
                                        new_fwversion = Encoding.ASCII.GetString(buf);
                                        new_fwversion = new_fwversion.Replace("\0", String.Empty);

                                        if (ODM_WORKAROUND == true && IsOemDevice == false)
                                        {
                                            new_fwversion = Odm_version_workaround(new_fwversion);
                                        }
                                        Writelog(logpath + logname, "[UpdateFW] New FW Version : " + new_fwversion);
                                        progress = 95;
                                        // OEM devices count as flashed once they answer after
                                        // reset, whatever status the polling reached; ODM devices
                                        // also need the polling loop to have stopped before its
                                        // 200th round. The new version is not compared with the
                                        // image here.
                                        if (IsOemDevice == false)  //Flash fail but new version update!!
                                        {
                                            if (n < 200)
                                            {
                                                flashSuccess = true;
                                            }
                                        }
                                        else
                                        {
                                            flashSuccess = true;
                                        }
                                        progress_bar_management(7, 8);
                                        buf = null;
                                        break;
                                    }

                                    System.Threading.Thread.Sleep(4000);
                                    Writelog(logpath + logname, "[UpdateFW] Progress : " + progress.ToString());

                                    if (progress == 95)
                                    {
                                        Writelog(logpath + logname, "[UpdateFW] Update FW End...");
                                        break;
                                    }

                                } while (progress <= 95);
                            }

                            else
                            {
                                venderID = -1;
                                Writelog(logpath + logname, "[UpdateFW] OEM_FlashReset timeout");
                            }

                            try
                            {
                                task_OEM_FlashReset.Dispose();
                            }
                            catch (Exception)
                            {
                                Writelog(logpath + logname, "[UpdateFW] OEM_FlashReset fail dispose");
                            }
                        }

                        else if (venderID == (int)FlashDetails.I2load)      
                        {
                            // Same reset and reconnect sequence for a device found by the fallback
                            // probe: it reconnects through the first probe, and the bar reaches
                            // step 7 before flashSuccess is decided instead of after. Count only
                            // feeds the console output.
                            int Count = 0;
                            Task task_OEM_FlashReset = Task.Run(() =>
                            {
                                Flash.OEM_FlashReset();
                            });
                            if (task_OEM_FlashReset.Wait(TimeSpan.FromSeconds(20)))
                            {
                                Writelog(logpath + logname, "[UpdateFW] OEM_FlashReset");
                                progress = 80;
                                progress_bar_management(6, 8);
                                Console.WriteLine("GetDevice");

                                do
                                {
                                    Console.WriteLine("Count : " + Count++);

                                    if (Flash.OEM_GetBRIVERIADevice(20, device_pid) == true)
                                    {
                                        byte[] buf = new byte[100];
                                        Writelog(logpath + logname, "[UpdateFW] Get Device");
                                        Flash.OEM_GetFWVersion(buf);
                                        System.Threading.Thread.Sleep(2000);
                                        new_fwversion = Encoding.ASCII.GetString(buf);
                                        new_fwversion = new_fwversion.Replace("\0", String.Empty);

                                        if (ODM_WORKAROUND == true && IsOemDevice == false)
                                        {
                                            new_fwversion = Odm_version_workaround(new_fwversion);
                                        }

                                        Writelog(logpath + logname, "[UpdateFW] New FW Version : " + new_fwversion);
                                        progress = 95;
                                        progress_bar_management(7, 8);
                                        if (IsOemDevice == false)  //Flash fail but new version update!!
                                        {
                                            if (n < 200)
                                            {
                                                flashSuccess = true;
                                            }
                                        }
                                        else
                                        {
                                            flashSuccess = true;
                                        }
                                        buf = null;
                                        break;
                                    }

                                    System.Threading.Thread.Sleep(4000);
                                    Writelog(logpath + logname, "[UpdateFW] Progress : " + progress.ToString());

                                    if (progress == 95)
                                    {
                                        Writelog(logpath + logname, "[UpdateFW] Update FW End...");
                                        break;
                                    }

                                } while (progress <= 95);
                            }

                            else
                            {
                                venderID = -1;
                                Writelog(logpath + logname, "[UpdateFW] OEM_FlashReset timeout");
                            }

                            try
                            {
                                task_OEM_FlashReset.Dispose();
                            }
                            catch (Exception)
                            {
                                Writelog(logpath + logname, "[UpdateFW] OEM_FlashReset fail dispose");
                            }
                        }
                    }

                    // Any unsuccessful attempt, including one where no device was found, counts as
                    // a retry; errorcount and venderID are cleared so the next round starts fresh
                    // and reprobes.
                    if (flashSuccess == false)
                    {
                        flashSuccess = false;
                        Writelog(logpath + logname, "[UpdateFW] FW update fail");
                        ResetCount++;
                        Writelog(logpath + logname, "[Fail Retry] Flash Fail (try count) : " + ResetCount.ToString());
                        errorcount = 0;
                        venderID = -1;
                    }
                }

                // Once the retry limit is reached the run ends as failed with status "5"; the
                // services are restarted only when startservciethread is not alive.
                if (flashSuccess == false)
                {
                    if (startservciethread == null || startservciethread.IsAlive == false)
                    {
                        if (serviceExists("LightingService") == true)
                            net_startservice("LightingService");

                        if (serviceExists("ROG Live Service") == true)
                            net_startservice("ROG Live Service");

                        if (serviceExists("ArmouryCrateService") == true)
                            net_startservice("ArmouryCrateService");

                        if (serviceExists("ArmouryCrateSEService") == true)
                            net_startservice("ArmouryCrateSEService");

                        if (serviceExists("ArmouryCrateControlInterface") == true)
                            net_startservice("ArmouryCrateControlInterface");
                    }

                    Writelog(logpath + logname, "Flash Fail");
                    writefw_status("5");
                    delete_fw_file();
                    Dispatcher.Invoke(() => switchPage(Page1, Page2));      //fail
                    Writelog(logpath + logname, "swithchPage");
                    return;

                }

                // On success the old version is written as PreviousVersion, the new one as the
                // current version, and status "1"; writefw_status("2") further down then replaces
                // that status.
                flashtask_writeregistry(fwverion, new_fwversion);//Finish
            }
            //~~~~~~~~~~~~~~~~~~~~~~~~~~~~~

            if (serviceExists("LightingService") == true)
                net_startservice("LightingService");

            if (serviceExists("ROG Live Service") == true)
                net_startservice("ROG Live Service");

            if (serviceExists("ArmouryCrateService") == true)
                net_startservice("ArmouryCrateService");

            if (serviceExists("ArmouryCrateSEService") == true)
                net_startservice("ArmouryCrateSEService");

            if (serviceExists("ArmouryCrateControlInterface") == true)
                net_startservice("ArmouryCrateControlInterface");

            // Reached after a successful flash and on the already-latest path; the image folder is
            // removed in both cases.
            delete_fw_file();

            progress = 100;
            // Step 8 of 8 reports 100 percent.
            progress_bar_management(8, 8);
            
            writefw_status("2");
    
            Writelog(logpath + logname, "[Aging Mode]Auto Press CancelAsyncButton");

            // Clicks the CancelAsync button through its UI automation invoke pattern on the UI
            // thread, which runs CancelAsync_Click and requests cancellation. The 5 s sleep gives
            // that request time to be set before it is checked.
            Dispatcher.Invoke(() => ((IInvokeProvider)new ButtonAutomationPeer(CancelAsync).GetPattern(PatternInterface.Invoke)).Invoke());

            Writelog(logpath + logname, "Button click");

            System.Threading.Thread.Sleep(5000); //wait 5s
            // Setting e.Cancel makes the worker finish as cancelled; if the request is not set
            // yet, it finishes normally, and the completion handler runs in both cases.
            if (worker.CancellationPending == true)
            {
                e.Cancel = true;
            }

        }

        /// <summary>
        /// Runs on the UI thread through the worker's progress marshalling; the value is the whole
        /// percentage computed by progress_bar_management.
        /// </summary>
        private void Worker_OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {

            pbStatus.Value = e.ProgressPercentage;

        }

        /// <summary>
        /// Runs on the UI thread once the worker ends, whether it was cancelled or returned early.
        /// It starts the services again, which returns at once for services already running, then
        /// picks the page: success with the "already" text hidden, success with the success text
        /// hidden when no flash was needed, or the fail page. The gamepad and other branches differ
        /// only in their log text. In aging mode it then clicks the close buttons to quit.
        /// </summary>
        private void Worker_OnRunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            Writelog(logpath + logname, "[OnRunWorkerCompleted]net_startservice");

            if (serviceExists("LightingService") == true)
                net_startservice("LightingService");

            if (serviceExists("ROG Live Service") == true)
                net_startservice("ROG Live Service");

            if (serviceExists("ArmouryCrateService") == true)
                net_startservice("ArmouryCrateService");

            if (serviceExists("ArmouryCrateSEService") == true)
                net_startservice("ArmouryCrateSEService");

            if (serviceExists("ArmouryCrateControlInterface") == true)
                net_startservice("ArmouryCrateControlInterface");

            if (GAMEPAD_DEVICE == true)
            {
                if (flashSuccess == true)
                {
                    TextAlready_page3.Visibility = Visibility.Hidden;
                    switchPage(Page1, Page3);
                    Writelog(logpath + logname, "[OnRunWorkerCompleted]switchPage3 finish");
                }
                else if (isLatestVersion == true)
                {
                    TextSucc_page3.Visibility = Visibility.Hidden;
                    switchPage(Page1, Page3);
                    Writelog(logpath + logname, "[OnRunWorkerCompleted]switchPage3 up to date");
                }
                else
                {
                    switchPage(Page1, Page2);
                    Writelog(logpath + logname, "[OnRunWorkerCompleted]switchPage2 fail");
                }
            }
            else
            {
                if (flashSuccess == true)
                {
                    TextAlready_page3.Visibility = Visibility.Hidden;
                    switchPage(Page1, Page3);
                    Writelog(logpath + logname, "[OnRunWorkerCompleted]switchPage3");
                }
                else if (isLatestVersion == true)
                {
                    TextSucc_page3.Visibility = Visibility.Hidden;
                    switchPage(Page1, Page3);
                    Writelog(logpath + logname, "[OnRunWorkerCompleted]switchPage3");
                }
                else
                {
                    switchPage(Page1, Page2);
                    Writelog(logpath + logname, "[OnRunWorkerCompleted]switchPage2");
                }
            }

            if (AgingMode == true)
            {
                // RaiseEvent runs the close handler at once, which writes EndFlag "1" and calls
                // Shutdown.
                this.CloseButton3.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }

            if (AgingMode == true)
            {
                this.CloseButton2.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            }

            if (File.Exists(Aging_path) == true)
            {
                Writelog(logpath + logname, "[Aging Mode]Auto Press UpdateButton");
                ((IInvokeProvider)new ButtonAutomationPeer(CloseButton3).GetPattern(PatternInterface.Invoke)).Invoke();


            }

        }

        /// <summary>
        /// Writes the run status as the string value "status" in the tool's subkey under SOFTWARE
        /// in the 64-bit HKLM view, creating the keys if needed. Codes used in this class are "6"
        /// started, "4" already latest, "3" no image, "5" failed, and "1" then "2" on success.
        /// Without write access to HKLM, CreateSubKey throws.
        /// </summary>
        private void writefw_status(string fwstatus)
        {
            //registry status
            RegistryKey Root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA\FWVersion");
            Root.CreateSubKey(@"CYVIVIO");
            // The key returned by CreateSubKey is not kept; the subkey is reopened writable so
            // that SetValue is allowed.
            RegistryKey keyRoot = Root.OpenSubKey("CYVIVIO", true);
            keyRoot.SetValue("status", fwstatus);
            keyRoot.Close();
        }

        /// <summary>
        /// Appends one line per call, opening and closing the file each time, with FileMode.Append
        /// creating it if missing. The lock makes calls from the UI, worker and update threads
        /// write whole lines one after another.
        /// </summary>
        public void Writelog(string path, string logcontent)
        {
            lock (logLock)
            {
                using (FileStream fs = new FileStream(path, FileMode.Append))
                using (StreamWriter sw = new StreamWriter(fs))
                {
                    sw.Write(logcontent);
                    sw.Write(Environment.NewLine);
                    sw.Flush();
                }
            }
        }

        /// <summary>
        /// Queries WMI for the operating system version string, keeping the last instance returned;
        /// any WMI failure gives an empty string.
        /// </summary>
        private string GetOSVer()
        {
            string OSVersion = "";
            try
            {
                ManagementScope managementScope = new ManagementScope(@"\\.\ROOT\cimv2");
                ObjectQuery objectQuery = new ObjectQuery("SELECT * FROM Win32_OperatingSystem");
                ManagementObjectSearcher objectSearcher = new ManagementObjectSearcher(managementScope, objectQuery);
                foreach (ManagementObject osObject in objectSearcher.Get())
                {
                    OSVersion = osObject["Version"] == null ? string.Empty : osObject["Version"].ToString();
                }
                return OSVersion;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// Removes the fw folder beside the executable with all its contents; it is called on the
        /// missing-image, failed and finished paths, so the images are gone after a run.
        /// </summary>
        private void delete_fw_file()
        {
            if (Directory.Exists(exepath + "fw"))
            {
                Directory.Delete(exepath + "fw", true);
            }
        }

        /// <summary>
        /// Blocking poll of the line status every 3 s until it reads 1, the same wait
        /// Worker_OnDoWork does inline.
        /// </summary>
        private void checkactask()
        {
            byte ac = 0;
            while (ac != 1)
            {
                _SYSTEM_POWER_STATUS sps = new _SYSTEM_POWER_STATUS();
                GetSystemPowerStatus(ref sps);
                //sps.ACLineStatus
                //=0 using battery
                //=1 power cord enable
                //=255 undefined
                ac = sps.ACLineStatus;
                System.Threading.Thread.Sleep(3000);
            }
        }

        /// <summary>
        /// Turns a step count into a whole percentage and reports it through the worker; for
        /// example 3 of 8 gives 0.375, times 100 is 37.5, truncated to 37. Bad arguments are logged
        /// and thrown, which inside DoWork ends the worker with that exception as its error.
        /// </summary>
        private void progress_bar_management(int numerator, int denominator)
        {
            if (numerator < 0 || denominator < 0 || numerator > denominator)
            {
                Writelog(logpath + logname, "[Initial] Invalid numerator and/or denominator.");
                throw new ArgumentException("Invalid numerator and/or denominator.");
            }
            double progress_value = (double)numerator / (double)denominator;
            progress_bar = (int)(progress_value * 100);
            worker.ReportProgress(progress_bar);
        }

        public bool serviceExists(string ServiceName)
        {
            // Exact, case-sensitive match on the service key name across all installed services.
            return ServiceController.GetServices().Any(serviceController => serviceController.ServiceName.Equals(ServiceName));
        }

        /// <summary>
        /// Returns true if the service was already stopped or stops within 10 s. WaitForStatus
        /// throws on timeout; that and any other exception are logged and turned into false, so a
        /// service that will not stop never interrupts the update. Callers here ignore the result.
        /// </summary>
        private bool net_stopservice(string ServiceName)
        {
            try
            {
                ServiceController sc = new ServiceController(ServiceName);

                if (sc.Status == ServiceControllerStatus.Stopped)
                    return true;

                sc.Stop();
                sc.WaitForStatus(ServiceControllerStatus.Stopped, TimeSpan.FromSeconds(10));

                if (sc.Status != ServiceControllerStatus.Stopped)
                {
                    foreach (Process process in Process.GetProcessesByName(ServiceName))
                    {
                        process.Kill();
                    }
                }

                return true; //OK
            }
            catch (Exception)
            {
                Writelog(logpath + logname, "[Initialize] net_stopservice : " + ServiceName + "FAIL!(0)"); //FAIL
                return false;
            }
        }

        /// <summary>
        /// Runs the reset executable from the tool folder, waits for it to exit and then another 2
        /// s; gamepad devices skip it. A failure to start is only logged, so detection simply goes
        /// on to its next round.
        /// </summary>
        public void runResetExe()
        {
            if (GAMEPAD_DEVICE)
            {
                return;
            }
            try
            {
                Process process = new Process()
                {
                    StartInfo = new ProcessStartInfo()
                    {
                        FileName = exepath + @"RW_EC_MEM.exe",
                        Arguments = "",
                        UseShellExecute = false,
                        CreateNoWindow = false,
                        RedirectStandardOutput = true
                    },
                    EnableRaisingEvents = true
                };
                // EnableRaisingEvents is needed for Exited to fire; the handler releases the
                // process object once it has ended.
                process.Exited += (s, e) =>
                {
                    ((Process)s).Close();
                };

                process.Start();
                process.WaitForExit();
                Thread.Sleep(2000);
                Writelog(logpath + logname, "RunResetExe Success");
            }
            catch (Exception)
            {
                Writelog(logpath + logname, "RunResetExe Fail");
            }
        }

        /// <summary>
        /// Writes one backup value into the tool's registry subkey, chosen by record_ID: 1 firmware
        /// version, 2 config, 3 main firmware version; any other ID opens the key and writes
        /// nothing. Only ID 1 is used in this class.
        /// </summary>
        private void record_nkeyinfo_to_registry(string record_data, int record_ID)
        {
            int count = 0;
            RegistryKey Root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);

            // OpenBaseKey is retried up to 10 times while it returns null; after the tenth try the
            // failure is logged and the method continues.
            while (Root == null)
            {
                Root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
                count++;
                if (count >= 10)
                {
                    Writelog(logpath + logname, "[Backup] record nkey_info to registry fail, record ID = " + record_ID.ToString());
                    break;
                }
            }

            RegistryKey keyRoot = Root.CreateSubKey(@"SOFTWARE\BRIVERIA\FWVersion");
            keyRoot.CreateSubKey("CYVIVIO");
            keyRoot = keyRoot.OpenSubKey("CYVIVIO", true);

            switch (record_ID)
            {
                case 1:
                    {
                        keyRoot.SetValue("FW version", record_data);
                        Writelog(logpath + logname, "[Backup] Backup FW version = " + record_data);
                    }
                    break;
                case 2:
                    {
                        keyRoot.SetValue("Config", record_data);
                        Writelog(logpath + logname, "[Backup] Backup LightBar_Config = " + record_data);
                    }
                    break;
                case 3:
                    {
                        keyRoot.SetValue("Main FW version", record_data);
                        Writelog(logpath + logname, "[Backup] Backup Main FW version = " + record_data);
                    }
                    break;
                default:
                    break;
            }
            keyRoot.Close();
        }

        /// <summary>
        /// Reads the saved firmware version back into backup_FW_version, using "" when the value is
        /// absent.
        /// </summary>
        private void read_registry_nkeyinfo()
        {
            RegistryKey Root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA\FWVersion");
            Root = Root.OpenSubKey("CYVIVIO", true);
            backup_FW_version = (string)Root.GetValue("FW version", "");
            Root.Close();
        }

        /// <summary>
        /// Picks the image for this device from the fw folder by comparing file names with the
        /// keyboard type, the board product name and the current version, and returns a full path,
        /// "Already latest version" or "No file found!!". Files are visited in directory order, and
        /// a later match can replace an earlier result. If nothing matched, or the type is -2, a
        /// second pass accepts a file whose third dot field matches the type and whose name
        /// contains the whole product name.
        /// </summary>
        private string flashtask_binpath(int keyboardtype, string project, string currentversion)
        {
            string result = "No file found!!";

            string fwpath = exepath + @"fw" + "\\";

            string[] filePaths = Directory.GetFiles(fwpath);
            Writelog(logpath + logname, "[Initial] fwfiles : " + string.Join(", ", filePaths));

            string fwfile_version_num = "";
            string current_version_num = "";
            bool version2_check = false;

            // A suffix after "_" marks a second-level version; only the part before it is compared
            // by version number, and the flag sends equal base versions to
            // test_fwversion_checkversion.
            if (currentversion.Contains("_"))
            {
                current_version_num = currentversion.Split('_')[0];
                version2_check = true;
            }

            else
            {
                current_version_num = currentversion;
            }

            if (keyboardtype != -2)
            {
                if (venderID == (int)FlashDetails.OEM || venderID == (int)FlashDetails.I2load)
                {
                    //match binary with KeyboardType

                    for (int i = 0; i < filePaths.Length; i++)
                    {
                        // Names are reduced to bare file names in place, so the later steps and
                        // the second pass see names without the folder.
                        filePaths[i] = filePaths[i].Replace(fwpath, "");
                        Writelog(logpath + logname, "[Initial] fwfiles[i] : " + filePaths[i]);

                        // The first split keeps '0' out of the separators, so a name starting
                        // "F0NK" followed by a dot or a digit 1 to 9 yields "F0NK"; the second
                        // yields "FGA" for a name starting "FGA" followed by a dot or any digit.
                        if (filePaths[i].ToUpper().Split('.', '1', '2', '3', '4', '5', '6', '7', '8', '9')[0] == "F0NK" || filePaths[i].ToUpper().Split('.', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9')[0] == "FGA")
                        {
                            fwfile_version_num = filePaths[i];

                            if (fwfile_version_num.Contains("_"))
                            {
                                version2_check = true;
                                fwfile_version_num = fwfile_version_num.Split('_')[0];
                            }

                            Writelog(logpath + logname, "[Initial] fwfile_version_num : " + fwfile_version_num);

                            // The third dot field divided by 100 must equal the keyboard type: a
                            // field of "305" gives 3 and matches type 3. A non-numeric field makes
                            // Int32.Parse throw.
                            if (keyboardtype == Int32.Parse(fwfile_version_num.Split('.')[2]) / 100)
                            {

                                Writelog(logpath + logname, "[Initial] keyboardtype : " + keyboardtype.ToString());
                                Writelog(logpath + logname, "[Initial] Fwfile_Name : " + filePaths[i].ToUpper().Split('.')[1].Substring(0, sku_compare_number));
                                Writelog(logpath + logname, "[Initial] Project_Name : " + project.ToUpper().Substring(0, sku_compare_number));

                                // Compares the first sku_compare_number characters of the file's
                                // second dot field with those of the product name, both
                                // uppercased; with the default 5, "ABCDE1" and "ABCDE2" match.
                                // Substring throws when either side is shorter.
                                if (fwfile_version_num.ToUpper().Split('.')[1].Substring(0, sku_compare_number) == project.ToUpper().Substring(0, sku_compare_number))
                                {
                                    Writelog(logpath + logname, "[Initial] fwfile_version_num : " + fwfile_version_num);
                                    Writelog(logpath + logname, "[Initial] current_version_num : " + current_version_num);

                                    // Equal base versions where a suffix is present go to the
                                    // suffix comparison; not newer gives "Already latest version";
                                    // newer takes this file's path.
                                    if (flashtask_binpath_checkversion(fwfile_version_num, current_version_num) == 0 && version2_check != false)
                                    {
                                        result = test_fwversion_checkversion(currentversion, filePaths[i]);
                                        if (result == "upgrade")
                                        {
                                            result = fwpath + filePaths[i];
                                        }
                                        Writelog(logpath + logname, "[Initial] result_testver_0 : " + result);
                                    }

                                    else if (flashtask_binpath_checkversion(fwfile_version_num, current_version_num) <= 0 && version2_check == false)
                                    {
                                        result = "Already latest version";
                                        Writelog(logpath + logname, "[Initial] result_0 : " + result);
                                    }

                                    else if (flashtask_binpath_checkversion(fwfile_version_num, current_version_num) <= 0 && version2_check != false)
                                    {
                                        result = "Already latest version";
                                        Writelog(logpath + logname, "[Initial] result_0 : " + result);
                                    }

                                    else if (flashtask_binpath_checkversion(fwfile_version_num, current_version_num) > 0 && File.Exists(result) == false)
                                    {
                                        result = fwpath + filePaths[i];
                                        Writelog(logpath + logname, "[Initial] result_1 : " + result);
                                    }

                                    else if (File.Exists(result) == true && flashtask_binpath_checkversion(fwfile_version_num, result) > 0)
                                    {
                                        result = fwpath + filePaths[i];
                                        Writelog(logpath + logname, "[Initial] result_2 : " + result);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            // Fallback pass over the file names: a name without a numeric third dot field makes
            // Int32.Parse throw.
            if (result == "No file found!!")
            {
                for (int i = 0; i < filePaths.Length; i++)
                {
                    if (keyboardtype == Int32.Parse(filePaths[i].Split('.')[2]) / 100)
                    {
                        // Accepts a file whose second dot field equals the whole product name, or
                        // whose first field equals "FW\" plus the product name, both sides
                        // uppercased.
                        if (filePaths[i].ToUpper().Split('.')[1] == project.ToUpper() || filePaths[i].ToUpper().Split('.')[0] == ("fw" + @"\" + project).ToUpper())
                        {
                            result = fwpath + filePaths[i];
                        }
                    }
                    Console.WriteLine(filePaths[i]);
                }
            }

            Writelog(logpath + logname, "[Initial] result : " + result);

            return result;
        }

        /// <summary>
        /// Returns the last file in the fw folder whose name passes the same F0NK or FGA test as in
        /// flashtask_binpath, or "No file found!!"; type, SKU and version are not checked.
        /// Directory.GetFiles has no guaranteed order, so with several candidates the choice
        /// depends on the file system.
        /// </summary>
        private string FindFileforForceUpdate()
        {
            string result = "No file found!!";

            string fwpath = exepath + @"fw" + "\\";

            string[] filePaths = Directory.GetFiles(fwpath);

            for (int i = 0; i < filePaths.Length; i++)
            {
                filePaths[i] = filePaths[i].Replace(fwpath, "");

                if (filePaths[i].ToUpper().Split('.', '1', '2', '3', '4', '5', '6', '7', '8', '9')[0] == "F0NK" || filePaths[i].ToUpper().Split('.', '0', '1', '2', '3', '4', '5', '6', '7', '8', '9')[0] == "FGA")
                {
                    result = fwpath + filePaths[i];
                    Writelog(logpath + logname, "[Initial] test_result (force update) : " + result);
                }
            }

            Writelog(logpath + logname, "[Initial] result : " + result);

            return result;

        }


        /// <summary>
        /// Compares one numeric dot field of two version strings: the third for devices found by
        /// the first probe, the second for the fallback probe. It returns 1, 0 or -1, and any parse
        /// or index failure gives 1, treated as newer; an unidentified device gives -1. For
        /// example, "A.B.305" against "A.B.301" on the first path gives 1.
        /// </summary>
        private int flashtask_binpath_checkversion(string path, string currentversion)
        {
            int myResult = -1;
            try
            {
                if (venderID == (int)FlashDetails.OEM)
                {
                    if (int.Parse(path.Split('.')[2]) > int.Parse(currentversion.Split('.')[2]))
                    {
                        myResult = 1;
                        Writelog(logpath + logname, "[Initial] result = 1");
                    }
                    else if (int.Parse(path.Split('.')[2]) == int.Parse(currentversion.Split('.')[2]))
                    {
                        myResult = 0;
                        Writelog(logpath + logname, "[Initial] result = 0");
                    }
                    else
                    {
                        myResult = -1;
                        Writelog(logpath + logname, "[Initial] result = -1");
                    }
                }
                else if (venderID == (int)FlashDetails.I2load)
                {
                    if (int.Parse(path.Split('.')[1]) > int.Parse(currentversion.Split('.')[1]))
                    {
                        myResult = 1;
                        Writelog(logpath + logname, "[Initial] result = 1");
                    }
                    else if (int.Parse(path.Split('.')[1]) == int.Parse(currentversion.Split('.')[1]))
                    {
                        myResult = 0;
                        Writelog(logpath + logname, "[Initial] result = 0");
                    }
                    else
                    {
                        myResult = -1;
                        Writelog(logpath + logname, "[Initial] result = -1");
                    }
                }
            }
            catch (Exception)
            {
                myResult = 1;
            }
            return myResult;
        }

        /// <summary>
        /// Compares the test suffixes of two versions, taken from the third dot field after "_"
        /// with its first character dropped, so "305_T2" gives 2. With both suffixed, current
        /// greater than or equal to file gives "Already latest version" and smaller gives
        /// "upgrade"; only the file suffixed gives "upgrade"; only the current gives "Already
        /// latest version"; neither gives "". flashtask_binpath turns "upgrade" into the file's
        /// path.
        /// </summary>
        private string test_fwversion_checkversion(string current_version, string fw_file_version)
        {
            string result = "";
            string fwfile_test_version_num = "";
            string currenttest_version_num = "";
            bool currentver2_check = false;
            bool fwfilever2_check = false;
            
            current_version = current_version.Split('.')[2];
            fw_file_version = fw_file_version.Split('.')[2];
            Writelog(logpath + logname, "[Initial_test] current_version : " + current_version);
            Writelog(logpath + logname, "[Initial_test] fw_file_version : " + fw_file_version);

            if (current_version.Contains("_"))
            {
                currenttest_version_num = current_version.Split('_')[1];
                Writelog(logpath + logname, "[Initial] currenttest_version_num.Length : " + currenttest_version_num.Length.ToString());
                // Removes the first character after the underscore so only the number remains for
                // int.Parse; a suffix that is not a digit after that throws.
                currenttest_version_num = currenttest_version_num.Remove(0, 1); 
                Writelog(logpath + logname, "[Initial] currenttest_version_num : " + currenttest_version_num);
                currentver2_check = true;
            }

            if (fw_file_version.Contains("_"))
            {
                fwfile_test_version_num = fw_file_version.Split('_')[1];  
                Writelog(logpath + logname, "[Initial] fwfile_test_version_num.Length : " + fwfile_test_version_num.Length.ToString());
                fwfile_test_version_num = fwfile_test_version_num.Remove(0, 1);  
                Writelog(logpath + logname, "[Initial] fwfile_test_version_num : " + fwfile_test_version_num);
                fwfilever2_check = true;
            }

            if (currentver2_check == true && fwfilever2_check != false)
            {
                if(int.Parse(currenttest_version_num) == int.Parse(fwfile_test_version_num) || int.Parse(currenttest_version_num) > int.Parse(fwfile_test_version_num))
                {
                    result = "Already latest version";
                }

                else if(int.Parse(currenttest_version_num) < int.Parse(fwfile_test_version_num))
                {
                    result = "upgrade";
                }
            }

            else if (currentver2_check == false && fwfilever2_check != false)
            {
                result = "upgrade";
            }

            else if (currentver2_check == true && fwfilever2_check == false)
            {
                result = "Already latest version";
            }

            return result;
        }

        /// <summary>
        /// Records the versions after a run: CurrentFullVersion gets the new version and
        /// CurrentVersion its trimmed third dot field, so "A.B. 305" stores "305". With a non-empty
        /// previous version it also writes PreviousVersion and status "1"; an empty one stops after
        /// the current values.
        /// </summary>
        private void flashtask_writeregistry(string fr_version, string now_version)
        {
            RegistryKey Root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA\FWVersion");
            Root.CreateSubKey("CYVIVIO");
            Root = Root.OpenSubKey("CYVIVIO", true);
            Root.SetValue("CurrentFullVersion", now_version);
            String myNum = now_version.Split('.')[2].Trim();
            Root.SetValue("CurrentVersion", myNum);

            if (fr_version.Length == 0)
            {
                Root.Close();
                return;
            }
            else
            {
                Root.SetValue("PreviousVersion", fr_version);
                Root.SetValue("status", "1");
            }

            Root.Close();
        }

        /// <summary>
        /// Counterpart of net_stopservice: true if the service is already running or runs within 10
        /// s, otherwise false with a log line. WaitForStatus throws on timeout, which lands in the
        /// catch; callers here ignore the result.
        /// </summary>
        private bool net_startservice(string ServiceName)
        {
            try
            {
                ServiceController sc = new ServiceController(ServiceName);

                if (sc.Status == ServiceControllerStatus.Running)
                    return true;

                sc.Start();
                sc.WaitForStatus(ServiceControllerStatus.Running, TimeSpan.FromSeconds(10));

                if (sc.Status != ServiceControllerStatus.Running)
                {
                    Writelog(logpath + logname, "[Initialize] net_startservice : " + ServiceName + "FAIL!(1)");
                    return false;
                }

                return true; //OK
            }
            catch (Exception)
            {
                Writelog(logpath + logname, "[Initialize] net_startservice : " + ServiceName + "FAIL!(2)"); //FAIL
                return false;
            }
        }

        private void abort(int progress, string info)
        {
        }

        /// <summary>
        /// Writes the same current-version values as flashtask_writeregistry, plus the tool version
        /// read from info.ini.
        /// </summary>
        private void flashtask_writeregistry_only_tool_Ver(string fwversion_data)
        {
            RegistryKey Root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA\FWVersion");
            Root.CreateSubKey("CYVIVIO");
            Root = Root.OpenSubKey("CYVIVIO", true);
            Root.SetValue("Version", common.readversionini("Version", exepath + @"info.ini"));
            Root.SetValue("CurrentFullVersion", fwversion_data);
            String myNum = fwversion_data.Split('.')[2].Trim();
            Root.SetValue("CurrentVersion", myNum);
            Root.Close();
        }

        /// <summary>
        /// Requests shutdown and then writes EndFlag "1"; Shutdown does not stop this handler, so
        /// the flag is still written.
        /// </summary>
        private void XButton_Click(object sender, RoutedEventArgs e)
        {
            Application.Current.Shutdown();
            write_endflag("1");
        }

        private void add_information(string info)
        {
            Console.Write(info);
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Only sets the worker's cancellation request, which needs WorkerSupportsCancellation on
        /// the resource; Worker_OnDoWork checks it after its final 5 s wait and marks itself
        /// cancelled.
        /// </summary>
        private void CancelAsync_Click(object sender, RoutedEventArgs e)
        {
            worker.CancelAsync();
            Writelog(logpath + logname, "[CancelAsync]CancelAsync");

        }

        /// <summary>
        /// Both result-page close buttons set EndFlag to "1" before shutting down; Window_Loaded
        /// and UpdateButton_Click set it back to "0" on the next run.
        /// </summary>
        private void CloseButton3_Click(object sender, RoutedEventArgs e)
        {
            write_endflag("1");
            Writelog(logpath + logname, "[End]write_endflag : 1");
            Application.Current.Shutdown();
        }

        private void CloseButton2_Click(object sender, RoutedEventArgs e)
        {
            write_endflag("1");
            Writelog(logpath + logname, "[End]write_endflag : 1");
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Writes the "EndFlag" value next to "status" in the same registry subkey: "0" when the
        /// window loads and when the update starts, "1" when a close button ends the tool.
        /// </summary>
        private void write_endflag(string fwstatus)
        {
            //registry status
            RegistryKey Root = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64).CreateSubKey(@"SOFTWARE\BRIVERIA\FWVersion");
            Root.CreateSubKey(@"CYVIVIO");
            RegistryKey keyRoot = Root.OpenSubKey("CYVIVIO", true);
            keyRoot.SetValue("EndFlag", fwstatus);
            keyRoot.Close();
        }

        /// <summary>
        /// If the second dot field of the version differs from the product name, inserts the
        /// product name right after the first dot; "A.X.305" with product "P" becomes "A.PX.305".
        /// Otherwise the version is returned unchanged. A version with no dot makes the index
        /// lookup throw.
        /// </summary>
        private string Odm_version_workaround(string version)
        {
            string new_version = "";

            if (version.Split('.')[1] != Productname)
            {
                int index = version.IndexOf(".");
                new_version = version.Insert(index + 1, Productname);
                Writelog(logpath + logname, "[Check odm version] " + new_version);
                return new_version;
            }

            else
                return version;
        }

        /// <summary>
        /// Clears EndFlag as soon as the window has loaded, so a "1" left by an earlier run does
        /// not stay while this run is active.
        /// </summary>
        private void Window_Loaded(object sender, RoutedEventArgs e)
        {
            write_endflag("0");
        }

        /// <summary>
        /// Body of updatethread: hands the image path to Flash.OEM_MainUpdateTask while
        /// Worker_OnDoWork tracks progress by polling the device; the returned code is only logged.
        /// </summary>
        private void updatetask(string path)
        {
            int myResult = Flash.OEM_MainUpdateTask(path);
            Writelog(logpath + logname, "[UpdateFW] filepath : " + myResult.ToString());
        }
    }
}
