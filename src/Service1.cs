/*
 * Runs as a Windows service that watches an event log for text commands and answers them by
 * launching programs or by reading and applying CPU tuning values. The constructor makes sure both
 * logs exist and hooks inlog_EntryWritten, which lowercases each new entry and dispatches on
 * substrings such as "_arg" with "^" or the codes ^103 to ^108. Tuning work runs on
 * BackgroundWorker or Thread instances, which share XTUInfo, ini and Read_CPU_Data_Timer; each
 * timer tick pushes live CPU readings out through DCHU.WriteAppSettings. InitCPUXTU, reached
 * through ^103 or ^107, creates ini and XTUInfo, which SetXTU, SetXTUFromInsydeBuffer and the
 * timer then use. Results and errors go back out as entries in outlog.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.IO;
using System.Management; // 需額外載入相關DLL
using Microsoft.Win32;
using System.Diagnostics;
using System.Threading;
using System.Runtime.InteropServices;

namespace DCHUService
{
    public class Service1 : System.ServiceProcess.ServiceBase
    {
        /// <summary>
        /// Outgoing channel: start-up notes, exception messages and the "s^w_arg255^..." launch
        /// results from ExecuteProcess are written here.
        /// </summary>
        private EventLog outlog = new EventLog();
        /// <summary>
        /// Incoming channel: every entry written to this log raises inlog_EntryWritten, and that
        /// event drives all of the service's work.
        /// </summary>
        private EventLog inlog = new EventLog();
        /// <summary>
        /// Working directory captured by the constructor; FindFile tries it first for names that
        /// have no backslash.
        /// </summary>
        private string strMyPath = "";
        /// <summary>
        /// Fires Read_CPU_Data once a second while running; the ^104, ^105, ^106 and ^107 handlers
        /// start and stop it, and the (6, 254, 1) app setting mirrors whether it was switched on.
        /// </summary>
        private System.Timers.Timer Read_CPU_Data_Timer = new System.Timers.Timer();
        /// <summary>
        /// Set to true by CheckXTUServiceRunning and never reset here, so later waits return at
        /// once and ReloadXTUInfo may restart the timer.
        /// </summary>
        private bool IsXTUServiceRunning = false;
        /// <summary>
        /// Stays null until InitCPUXTU runs; each reload replaces both objects with new instances.
        /// </summary>
        private CC.other_Class.IniFile ini = null;
        private CC.SystemMonitor.CPU_XTU XTUInfo = null;
        /// <summary>
        /// InitCPUXTU sets the first four flags to true just before Read_XTU_SetINFO, which checks
        /// SupportPL, SupportVR and SupportVoltage.
        /// </summary>
        private bool SL_Init = false;
        private bool SupportVR = false;
        private bool SupportVoltage = false;
        private bool SupportPL = false;
        private bool SupportCache = false;
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Windows API that turns WOW64 file-system redirection off (false) or on (true) for the
        /// calling thread, so a 32-bit process can reach the native system folder; its return value
        /// is ignored here.
        /// </summary>
        [DllImport("Kernel32.dll")]
        private static extern bool Wow64EnableWow64FsRedirection(bool Wow64FsEnableRedirection);


        /// <summary>
        /// Sets the service name, prepares both event logs and their overflow policy, subscribes to
        /// inlog, then logs one reading taken through DCHU.
        /// </summary>
        public Service1()
        {
            InitializeComponent();

            outlog.Source = "PowerBIOSServer_Out";
            outlog.Log = "OutLog";
            inlog.Source = "PowerBiosServerSource";
            inlog.Log = "PowerBiosServerLog";
            // EventLog.Exists checks the log name, while CreateEventSource registers the source
            // and creates the log under it; creating a source needs administrative rights.
            if (!EventLog.Exists(inlog.Log))
            {
                EventLog.CreateEventSource(inlog.Source, inlog.Log);
            }
            if (!EventLog.Exists(outlog.Log))
            {
                EventLog.CreateEventSource(outlog.Source, outlog.Log);
            }
            try
            {
                outlog.WriteEntry("Service start");
                inlog.WriteEntry("Service start");
                // EntryWritten is only raised while EnableRaisingEvents is true, so without this
                // the command handler would never run.
                inlog.EnableRaisingEvents = true;
                // OverwriteAsNeeded with 0 retention days lets old entries be overwritten instead
                // of the log filling up and rejecting new writes.
                inlog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
                outlog.ModifyOverflowPolicy(OverflowAction.OverwriteAsNeeded, 0);
            }
            catch (Exception ex)
            {
                // On failure the sources are registered again if needed and the same names are set
                // back, so the logs and event raising end up as on the normal path.
                outlog.WriteEntry(ex.Message);
                if (!EventLog.Exists(inlog.Log))
                {
                    EventLog.CreateEventSource(inlog.Source, inlog.Log);
                }
                if (!EventLog.Exists(outlog.Log))
                {
                    EventLog.CreateEventSource(outlog.Source, outlog.Log);
                }
                outlog.Close();
                inlog.Close();
                outlog.Source = "PowerBIOSServer_Out";
                outlog.Log = "OutLog";
                inlog.Source = "PowerBiosServerSource";
                inlog.Log = "PowerBiosServerLog";
                inlog.EnableRaisingEvents = true;
                outlog.WriteEntry("exp:start inlog rerun");
            }
            strMyPath = Directory.GetCurrentDirectory();
            // Subscribed once, after the try/catch, so the handler is attached whichever path
            // start-up took.
            inlog.EntryWritten += new EntryWrittenEventHandler(inlog_EntryWritten);

            int DCHUData = 0;
            // Both calls share DCHUData by ref, so the value read with argument 16 overwrites the
            // one from 70 and is the only one logged.
            DCHU.GetDCHU_Data(70, ref DCHUData);
            DCHU.GetDCHU_Data(16, ref DCHUData);
            DebugLog.WriteDbgLog2Outlog("DCHU Service, WMI16=" + DCHUData);
        }
        private void outlog_EntryWritten(object sender, System.Diagnostics.EntryWrittenEventArgs e)
        {
            string strMsg = e.Entry.Message.ToLower();
            outlog.WriteEntry("DCHU Service, log=" + strMsg);

            try
            {
            }
            catch (Exception ex)
            {
                outlog.WriteEntry(ex.Message, EventLogEntryType.FailureAudit);
                outlog.Close();
                inlog.Close();
                outlog.Source = "PowerBIOSServer_Out";
                outlog.Log = "OutLog";
                inlog.Source = "PowerBiosServerSource";
                inlog.Log = "PowerBiosServerLog";
                inlog.EnableRaisingEvents = true;
                inlog.EntryWritten += new EntryWrittenEventHandler(inlog_EntryWritten);
                outlog.WriteEntry("exp:inlog inlog rerun");
            }
        }

        /// <summary>
        /// Starts the tray executable that sits next to the service binary; passing a full path
        /// makes FindFile take its backslash branch and check only that path.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            string runpath = Path.GetDirectoryName(Process.GetCurrentProcess().MainModule.FileName);
            ExecuteProcess(runpath + "\\ComboKeyTray.exe");
        }
        /// <summary>
        /// Lets a debug host run the start path without the service control manager; OnStart
        /// ignores args, so null is harmless.
        /// </summary>
        internal void OnDebug()
        {
            OnStart(null);
        }
        protected override void OnStop()
        {
        }
        /// <summary>
        /// Lowercases the message, so matching ignores case and paths passed to ExecuteProcess
        /// arrive lowercased. The checks are separate ifs, not else-ifs, so one entry holding
        /// several codes triggers each of them in the order written.
        /// </summary>
        private void inlog_EntryWritten(object sender, System.Diagnostics.EntryWrittenEventArgs e)
        {
            string strMsg = e.Entry.Message.ToLower();
            string strWMI_Begin = "w_arg";
            // IndexOf returns -1 when there is no caret; Pos is only used inside the Contains("^")
            // branch.
            int Pos = strMsg.IndexOf("^");
            string strStartNum = "";
            string strValue = "";

            try
            {
                if (strMsg.Contains("_arg"))
                {
                    if (strMsg.Contains("^"))
                    {
                        // Assumes the message starts with the five characters of "w_arg". For
                        // "w_arg255^app.exe^-x", Pos is 8, strStartNum = Substring(5, 3) = "255",
                        // and strValue = "app.exe^-x", which ExecuteProcess later splits at its
                        // own caret. A caret before index 5 makes Substring throw, and the catch
                        // below handles it.
                        strStartNum = strMsg.Substring(strWMI_Begin.Length, Pos - strWMI_Begin.Length);
                        strValue = strMsg.Substring(Pos + 1, strMsg.Length - Pos - 1);
                        if (strStartNum == "255")
                            ExecuteProcess(strValue);
                    }
                }
                if (strMsg.Contains("clevocc30^103"))
                {
                    DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocc30^103, ReadXTUInfo");
                    // Runs ReadXTUInfo on a worker so this handler returns while
                    // CheckXTUServiceRunning may still be polling; exceptions from the work arrive
                    // in args.Error, not in the catch below.
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += (object s, DoWorkEventArgs o) => //lambda函数用法
                    {
                        ReadXTUInfo();
                    };
                    worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
                    {
                        if (args.Error != null)
                            outlog.WriteEntry(args.Error.Message, EventLogEntryType.FailureAudit);
                        else
                            DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocc30^103, ReadXTUInfo Finished.");
                    };
                    worker.RunWorkerAsync();
                }
                // Marks per-second updates as on by writing 1 to the (6, 254, 1) setting that
                // ReloadXTUInfo reads back, then starts the timer.
                if (strMsg.Contains("clevocpuoc^104"))
                {
                    DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^104, Update Per Secnod Start");
                    // GetBytes on an int gives four little-endian bytes on Windows, so the first
                    // byte is 0x01 and the rest are 0.
                    byte[] WriteValue = BitConverter.GetBytes(0x01);
                    DCHU.WriteAppSettings(6, 254, 1, WriteValue);
                    // Removing before adding keeps exactly one Elapsed handler however many times
                    // ^104 arrives; removing a delegate that is not attached does nothing.
                    Read_CPU_Data_Timer.Elapsed -= new System.Timers.ElapsedEventHandler(ReadCPUData_Elapsed);
                    Read_CPU_Data_Timer.Elapsed += new System.Timers.ElapsedEventHandler(ReadCPUData_Elapsed);
                    //「Read_CPU_Data_Timer.Elapsed += new ElapsedEventHandler(dataUpdateEvent)」是用於新增事件
                    Read_CPU_Data_Timer.Interval = 1000;//定義事件被觸發的間隔時間，單位為毫秒，這裡設為1秒
                    // System.Timers.Timer raises Elapsed on a thread-pool thread and AutoReset
                    // defaults to true, so Read_CPU_Data repeats every second until Stop is
                    // called.
                    Read_CPU_Data_Timer.Start();//啟動Timer
                }
                // Writes 0 to the same (6, 254, 1) setting and stops the timer only if it is
                // running.
                if (strMsg.Contains("clevocpuoc^105"))
                {
                    DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^105, Update Per Secnod Stop");
                    byte[] WriteValue = BitConverter.GetBytes(0x00);
                    DCHU.WriteAppSettings(6, 254, 1, WriteValue);
                    if (Read_CPU_Data_Timer != null && Read_CPU_Data_Timer.Enabled)
                    {
                        Read_CPU_Data_Timer.Stop();//逾時也必須人工停止方法
                    }
                }
                if (strMsg.Contains("clevocpuoc^106"))
                {
                    DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^106, save");
                    // Records whether updates were on so the completion callback can restore that
                    // state; the lambda below captures this local.
                    bool IsUpdateRunning = Read_CPU_Data_Timer != null && Read_CPU_Data_Timer.Enabled;
                    if (IsUpdateRunning)
                    {
                        Read_CPU_Data_Timer.Stop();//逾時也必須人工停止方法
                    }
                    // Blocks this event handler for one second, the same length as the timer
                    // interval, before SetXTU starts.
                    Thread.Sleep(1000);
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += (object s, DoWorkEventArgs o) => //lambda函数用法
                    {
                        SetXTU();
                    };
                    worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
                    {
                        if (args.Error != null)
                            outlog.WriteEntry(args.Error.Message, EventLogEntryType.FailureAudit);
                        else
                            DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^106, save Finished.");
                        // Runs whether SetXTU succeeded or failed; the Enabled check skips the
                        // restart if a ^104 already started the timer while the save ran.
                        if (IsUpdateRunning && !Read_CPU_Data_Timer.Enabled)
                        {
                            Read_CPU_Data_Timer.Start();//逾時也必須人工停止方法
                        }
                    };
                    worker.RunWorkerAsync();
                }
                if (strMsg.Contains("clevocpuoc^107"))
                {
                    DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^107, reload");
                    // Runs ReloadXTUInfo on its own thread; unlike the other commands it has no
                    // completion callback, so nothing is logged when it ends.
                    Thread reloadThread = new Thread(new ThreadStart(ReloadXTUInfo));
                    reloadThread.Start();
                }
                if (strMsg.Contains("clevocpuoc^108"))
                {
                    DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^108, Set XTU From FNKey.");
                    // Same worker pattern as ^103 and ^106, applying values through
                    // SetXTUFromInsydeBuffer.
                    BackgroundWorker worker = new BackgroundWorker();
                    worker.DoWork += (object s, DoWorkEventArgs o) => //lambda函数用法
                    {
                        SetXTUFromInsydeBuffer();
                    };
                    worker.RunWorkerCompleted += (object s, RunWorkerCompletedEventArgs args) =>
                    {
                        if (args.Error != null)
                            outlog.WriteEntry(args.Error.Message, EventLogEntryType.FailureAudit);
                        else
                            DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^108, Set XTU From FNKey Finished.");
                    };
                    worker.RunWorkerAsync();
                }
            }
            catch (Exception ex)
            {
                // Rebuilds both log objects with their original names and switches event raising
                // back on; the -= before += keeps a single subscription of this handler.
                outlog.WriteEntry(ex.Message, EventLogEntryType.FailureAudit);
                outlog.Close();
                inlog.Close();
                outlog.Source = "PowerBIOSServer_Out";
                outlog.Log = "OutLog";
                inlog.Source = "PowerBiosServerSource";
                inlog.Log = "PowerBiosServerLog";
                inlog.EnableRaisingEvents = true;
                inlog.EntryWritten -= new EntryWrittenEventHandler(inlog_EntryWritten);
                inlog.EntryWritten += new EntryWrittenEventHandler(inlog_EntryWritten);
                outlog.WriteEntry("exp:inlog inlog rerun");
            }
        }

        /// <summary>
        /// Waits for the service, then applies the three power-limit values from DCHU getters, and
        /// VR, core ratios and voltage from the INI sections that Read_XTU_SetINFO wrote. The order
        /// is power limits, VR, ratios, voltage, then Write_package2_WMI3.
        /// </summary>
        private void SetXTUFromInsydeBuffer()
        {
            CheckXTUServiceRunning();
            DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^108, SetXTUFromInsydeBuffer");
            decimal value = Convert.ToDecimal(DCHU.GetPowerLimit1CurrentValue());
            XTUInfo.Write_XTU(48, value);

            value = Convert.ToDecimal(DCHU.GetPowerLimitTimeValue());
            XTUInfo.Write_XTU(66, value);

            value = Convert.ToDecimal(DCHU.GetPowerLimit2CurrentValue());
            XTUInfo.Write_XTU(47, value);

            // Read_XTU_SetINFO stores this entry with bool.ToString, so it holds "True" or
            // "False"; any other text leaves control 102 unchanged and is only logged.
            string VR_auto = ini.Read("AUTO", "CPU_VR");
            if (VR_auto.Contains("True"))
            {
                // decimal.MaxValue is the value that Read_XTU_SetINFO treats as the auto entry
                // among control 102's supported values.
                XTUInfo.Write_XTU(102, decimal.MaxValue);
            }
            else if (VR_auto.Contains("False"))
            {
                // Convert.ToDecimal on a string uses the current culture and throws
                // FormatException for empty or non-numeric text; that exception reaches the
                // worker's args.Error.
                value = Convert.ToDecimal(ini.Read("CURRENT_VALUE", "CPU_VR"));
                XTUInfo.Write_XTU(102, value);
            }
            else
            {
                DebugLog.WriteDbgLog2Outlog("DCHU Service, SetXTU VR Auto error, VR_auto=" + VR_auto);
            }

            // A ratio of 0 or less skips the write, so the control keeps its present value. Cores
            // 1–8 map to ids 29, 30, 31, 32, 42, 43, 96 and 97; for example CPU_Core_5 goes to 42.
            value = Convert.ToDecimal(ini.Read("CURRENT_RATIO", "CPU_Core_1"));
            if (value > 0)
            {
                XTUInfo.Write_XTU(29, value);
            }
            value = Convert.ToDecimal(ini.Read("CURRENT_RATIO", "CPU_Core_2"));
            if (value > 0)
            {
                XTUInfo.Write_XTU(30, value);
            }
            value = Convert.ToDecimal(ini.Read("CURRENT_RATIO", "CPU_Core_3"));
            if (value > 0)
            {
                XTUInfo.Write_XTU(31, value);
            }
            value = Convert.ToDecimal(ini.Read("CURRENT_RATIO", "CPU_Core_4"));
            if (value > 0)
            {
                XTUInfo.Write_XTU(32, value);
            }
            value = Convert.ToDecimal(ini.Read("CURRENT_RATIO", "CPU_Core_5"));
            if (value > 0)
            {
                XTUInfo.Write_XTU(42, value);
            }
            value = Convert.ToDecimal(ini.Read("CURRENT_RATIO", "CPU_Core_6"));
            if (value > 0)
            {
                XTUInfo.Write_XTU(43, value);
            }
            value = Convert.ToDecimal(ini.Read("CURRENT_RATIO", "CPU_Core_7"));
            if (value > 0)
            {
                XTUInfo.Write_XTU(96, value);
            }
            value = Convert.ToDecimal(ini.Read("CURRENT_RATIO", "CPU_Core_8"));
            if (value > 0)
            {
                XTUInfo.Write_XTU(97, value);
            }


            // "True" writes both the override and the offset; "False" writes 0 to control 2, which
            // Read_XTU_SetINFO reads back as mode off, and still writes the offset.
            string voltage_mode = ini.Read("MODE", "Voltage");
            if (voltage_mode.Contains("True"))
            {
                value = Convert.ToDecimal(ini.Read("CURRENT_VALUE", "Voltage_Override"));
                XTUInfo.Write_XTU(2, value);

                value = Convert.ToDecimal(ini.Read("CURRENT_VALUE", "Voltage_Offset"));
                XTUInfo.Write_XTU(34, value);
            }
            else if (voltage_mode.Contains("False"))
            {
                XTUInfo.Write_XTU(2, 0);
                value = Convert.ToDecimal(ini.Read("CURRENT_VALUE", "Voltage_Offset"));
                XTUInfo.Write_XTU(34, value);
            }
            else
            {
                DebugLog.WriteDbgLog2Outlog("DCHU Service, SetXTU Voltage Mode error, voltage_mode=" + voltage_mode);
            }

            DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^108, Write_package2_WMI3");
            // Write_package2_WMI3 runs after every Write_XTU call, and TuningControls is then
            // fetched again so later Find calls see the controls as they stand after the writes.
            XTUInfo.Write_package2_WMI3();
            XTUInfo.TuningControls = XTUInfo.tuningInfo.GetAvailableControls();
        }
        /// <summary>
        /// Turns per-second updates off and stops the timer if the setting says they are on,
        /// rebuilds ini and XTUInfo through InitCPUXTU, then turns updates on again. It does not
        /// call CheckXTUServiceRunning, so it relies on an earlier command having set
        /// IsXTUServiceRunning.
        /// </summary>
        private void ReloadXTUInfo()
        {
            // A new zeroed four-byte array means ToInt32 equals the byte placed in element 0 while
            // the other three stay zero; for example 0x01 gives 1.
            byte[] ByteValue = new byte[4];
            DCHU.ReadAppSettings(6, 254, 1, ref ByteValue[0]);
            if (BitConverter.ToInt32(ByteValue, 0) == 0x01)
            {
                byte[] WriteValue = BitConverter.GetBytes(0x00);
                DCHU.WriteAppSettings(6, 254, 1, WriteValue);
                if (Read_CPU_Data_Timer != null)
                {
                    Read_CPU_Data_Timer.Stop();
                }
            }

            InitCPUXTU();

            ByteValue = new byte[4];
            DCHU.ReadAppSettings(6, 254, 1, ref ByteValue[0]);
            // The first block always leaves the setting at 0, so this branch turns updates on
            // whether or not they were on before, provided IsXTUServiceRunning is true.
            if (BitConverter.ToInt32(ByteValue, 0) == 0x00 && IsXTUServiceRunning)
            {
                byte[] WriteValue = BitConverter.GetBytes(0x01);
                DCHU.WriteAppSettings(6, 254, 1, WriteValue);
                Read_CPU_Data_Timer.Elapsed -= new System.Timers.ElapsedEventHandler(ReadCPUData_Elapsed);
                Read_CPU_Data_Timer.Elapsed += new System.Timers.ElapsedEventHandler(ReadCPUData_Elapsed);
                //「Read_CPU_Data_Timer.Elapsed += new ElapsedEventHandler(dataUpdateEvent)」是用於新增事件
                Read_CPU_Data_Timer.Interval = 1000;//定義事件被觸發的間隔時間，單位為毫秒，這裡設為1秒
                Read_CPU_Data_Timer.Start();//啟動Timer
            }
        }
        /// <summary>
        /// Applies values taken directly from DCHU getters to XTUInfo, using the same control ids
        /// as SetXTUFromInsydeBuffer. Here VR auto and voltage mode are integers: 1 and 0 pick a
        /// branch, and any other value is only logged. It does not wait for the service and needs
        /// XTUInfo to be set already.
        /// </summary>
        private void SetXTU()
        {
            DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^106, SetXTU");
            decimal value = Convert.ToDecimal(DCHU.GetPowerLimit1CurrentValue());
            XTUInfo.Write_XTU(48, value);
            value = Convert.ToDecimal(DCHU.GetPowerLimitTimeValue());
            XTUInfo.Write_XTU(66, value);
            value = Convert.ToDecimal(DCHU.GetPowerLimit2CurrentValue());
            XTUInfo.Write_XTU(47, value);

            int VR_auto = DCHU.GetCPUVRAuto();
            if (VR_auto == 1)
            {
                XTUInfo.Write_XTU(102, decimal.MaxValue);
            }
            else if (VR_auto == 0)
            {
                value = Convert.ToDecimal(DCHU.GetCPUVRCurrentValue());
                XTUInfo.Write_XTU(102, value);
            }
            else
            {
                DebugLog.WriteDbgLog2Outlog("DCHU Service, SetXTU VR Auto error, VR_auto=" + VR_auto);
            }

            value = Convert.ToDecimal(DCHU.GetCPUCoreRatioCurrentValue(1));
            if (value > 0)
            {
                XTUInfo.Write_XTU(29, value);
            }
            value = Convert.ToDecimal(DCHU.GetCPUCoreRatioCurrentValue(2));
            if (value > 0)
            {
                XTUInfo.Write_XTU(30, value);
            }
            value = Convert.ToDecimal(DCHU.GetCPUCoreRatioCurrentValue(3));
            if (value > 0)
            {
                XTUInfo.Write_XTU(31, value);
            }
            value = Convert.ToDecimal(DCHU.GetCPUCoreRatioCurrentValue(4));
            if (value > 0)
            {
                XTUInfo.Write_XTU(32, value);
            }
            value = Convert.ToDecimal(DCHU.GetCPUCoreRatioCurrentValue(5));
            if (value > 0)
            {
                XTUInfo.Write_XTU(42, value);
            }
            value = Convert.ToDecimal(DCHU.GetCPUCoreRatioCurrentValue(6));
            if (value > 0)
            {
                XTUInfo.Write_XTU(43, value);
            }
            value = Convert.ToDecimal(DCHU.GetCPUCoreRatioCurrentValue(7));
            if (value > 0)
            {
                XTUInfo.Write_XTU(96, value);
            }
            value = Convert.ToDecimal(DCHU.GetCPUCoreRatioCurrentValue(8));
            if (value > 0)
            {
                XTUInfo.Write_XTU(97, value);
            }
            int voltage_mode = DCHU.GetCPUVoltageMode();
            if (voltage_mode == 1)
            {
                value = Convert.ToDecimal(DCHU.GetOverrideCurrentValue());
                XTUInfo.Write_XTU(2, value);

                value = Convert.ToDecimal(DCHU.GetAdaptiveCurrentValue());
                XTUInfo.Write_XTU(34, value);
            }
            else if (voltage_mode == 0)
            {
                XTUInfo.Write_XTU(2, 0);
                value = Convert.ToDecimal(DCHU.GetAdaptiveCurrentValue());
                XTUInfo.Write_XTU(34, value);
            }
            else
            {
                DebugLog.WriteDbgLog2Outlog("DCHU Service, SetXTU Voltage Mode error, voltage_mode=" + voltage_mode);
            }

            DebugLog.WriteDbgLog2Outlog("DCHU Service, clevocpuoc^106, Write_package2_WMI3");
            XTUInfo.Write_package2_WMI3();
            XTUInfo.TuningControls = XTUInfo.tuningInfo.GetAvailableControls();
        }
        /// <summary>
        /// Timer callback; all work happens in Read_CPU_Data on the timer's pool thread.
        /// </summary>
        private void ReadCPUData_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            Read_CPU_Data();
        }
        /// <summary>
        /// Used by ^103: waits for the service, then builds ini and XTUInfo and publishes their
        /// values.
        /// </summary>
        private void ReadXTUInfo()
        {
            CheckXTUServiceRunning();
            InitCPUXTU();
        }
        /// <summary>
        /// Polls every 100 ms with no timeout until XTU3SERVICE exists and reports Running, so the
        /// calling worker can block for as long as it takes. A Stopped service gets a Start
        /// request; other states, such as pending ones, are just waited out. A new
        /// ServiceController each round gives a fresh Status instead of a cached one.
        /// </summary>
        private void CheckXTUServiceRunning()
        {
            while (!IsXTUServiceRunning)
            {
                ServiceController[] services = ServiceController.GetServices();
                var svc = services.FirstOrDefault(s => s.ServiceName == @"XTU3SERVICE");
                if (svc == null)
                {
                    Thread.Sleep(100);
                }
                else
                {
                    ServiceController sc = new ServiceController();
                    sc.ServiceName = @"XTU3SERVICE";
                    if (sc.Status == ServiceControllerStatus.Running)
                    {
                        IsXTUServiceRunning = true;
                        DebugLog.WriteDbgLog2Outlog("DCHU Service, XTU Service is RUNNING.");
                        break;
                    }
                    else if (sc.Status == ServiceControllerStatus.Stopped)
                    {
                        sc.Start();
                    }
                    Thread.Sleep(100);
                }
            }
            DebugLog.WriteDbgLog2Outlog("CPU OC Thread, XTU Service status=" + IsXTUServiceRunning.ToString());
        }
        /// <summary>
        /// ini must exist first because Init_CPU writes to it. The (6, 255, 1) setting is written 0
        /// before and 1 after the whole initialization, and the support flags are set before
        /// Read_XTU_SetINFO reads them.
        /// </summary>
        private void InitCPUXTU()
        {
            Init_INIFile();
            byte[] WriteValue = BitConverter.GetBytes(0x00);
            DCHU.WriteAppSettings(6, 255, 1, WriteValue);
            Init_CPU();
            SL_Init = true;
            SupportVR = true;
            SupportVoltage = true;
            SupportPL = true;
            Read_XTU_SetINFO();
            WriteValue = BitConverter.GetBytes(0x01);
            DCHU.WriteAppSettings(6, 255, 1, WriteValue);
        }

        /// <summary>
        /// Copies each tuning control's active value into myCPUData and into INI sections, which
        /// SetXTUFromInsydeBuffer later reads back. Supported-value lists have decimal.MaxValue
        /// filtered out before they are stored. Find is repeated for each use and returns null when
        /// an id is missing.
        /// </summary>
        private void Read_XTU_SetINFO()
        {
            decimal value;
            List<decimal> list = new List<decimal>();
            if (SupportPL)
            {
                if (XTUInfo.TuningControls.Find(x => x.Id == 48) != null)
                {
                    value = XTUInfo.TuningControls.Find(x => x.Id == 48).ActiveValue;
                    list = XTUInfo.TuningControls.Find(x => x.Id == 48).SupportedValues;
                    List<decimal> listnew = new List<decimal>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] != decimal.MaxValue)
                            listnew.Add(list[i]);
                    }
                    // Compares against the unfiltered list. For SupportedValues [MaxValue, 35, 36]
                    // with ActiveValue MaxValue, Current_PL1 becomes PL1_Default and MIN is
                    // written as 35. If every value is MaxValue, listnew[0] throws
                    // ArgumentOutOfRangeException.
                    if (value == list[0])
                    {
                        XTUInfo.myCPUData.Current_PL1 = (int)XTUInfo.myCPUData.PL1_Default;
                    }
                    else
                    {
                        XTUInfo.myCPUData.Current_PL1 = (int)value;
                    }
                    ini.Write("MIN", ((int)listnew[0]).ToString(), "PowerLimit_1");
                    ini.Write("CURRENT_VALUE", XTUInfo.myCPUData.Current_PL1.ToString(), "PowerLimit_1");
                }

                if (XTUInfo.TuningControls.Find(x => x.Id == 66) != null)
                {
                    value = XTUInfo.TuningControls.Find(x => x.Id == 66).ActiveValue;
                    list = XTUInfo.TuningControls.Find(x => x.Id == 66).SupportedValues;
                    List<decimal> listnew = new List<decimal>();
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (list[i] != decimal.MaxValue)
                            listnew.Add(list[i]);
                    }
                    XTUInfo.myCPUData.Current_PLTime = (int)value;
                    // Writes the filtered list as DATALIST_COUNT plus DATALIST_0 to
                    // DATALIST_{n-1}, so a list of three values yields keys 0, 1 and 2.
                    ini.Write("DATALIST_COUNT", listnew.Count.ToString(), "PowerLimit_Time");
                    for (int i = 0; i < listnew.Count; i++)
                    {
                        string mystr = "DATALIST_" + i.ToString();
                        ini.Write(mystr, listnew[i].ToString(), "PowerLimit_Time");
                    }
                    ini.Write("CURRENT_VALUE", XTUInfo.myCPUData.Current_PLTime.ToString(), "PowerLimit_Time");
                }

                // This block runs only when control 49 exists, but it reads control 47. When 47 is
                // absent, value comes from PL2_Default / 1000, and the comparison below uses
                // whichever list was assigned last in this method.
                if (XTUInfo.TuningControls.Find(x => x.Id == 49) != null)
                {
                    if (XTUInfo.TuningControls.Find(x => x.Id == 47) != null)
                    {
                        value = XTUInfo.TuningControls.Find(x => x.Id == 47).ActiveValue;
                        list = XTUInfo.TuningControls.Find(x => x.Id == 47).SupportedValues;
                    }
                    else
                    {
                        value = XTUInfo.myCPUData.PL2_Default / 1000;
                    }
                    if (value == list[0])
                    {
                        XTUInfo.myCPUData.Current_PL2 = (int)XTUInfo.myCPUData.PL2_Default;
                    }
                    else
                    {
                        XTUInfo.myCPUData.Current_PL2 = (int)value;
                    }
                    ini.Write("CURRENT_VALUE", XTUInfo.myCPUData.Current_PL2.ToString(), "PowerLimit_2");
                }
            }
            else
            {
                // PL2_Default is divided by 1000 here, as in the branch above, while PL1_Default
                // and PLTime_Default are used as they are.
                XTUInfo.myCPUData.Current_PL1 = (int)XTUInfo.myCPUData.PL1_Default;
                XTUInfo.myCPUData.Current_PL2 = XTUInfo.myCPUData.PL2_Default / 1000;
                XTUInfo.myCPUData.Current_PLTime = (int)XTUInfo.myCPUData.PLTime_Default;
            }

            // isVRAuto means decimal.MaxValue appears among the supported values. For [MaxValue,
            // 50, 60] with ActiveValue MaxValue, Current_VRAuto is true and Current_VR is 50. AUTO
            // is written from isVRAuto, not from Current_VRAuto.
            if (XTUInfo.TuningControls.Find(x => x.Id == 102) != null && SupportVR)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 102).ActiveValue;
                list = XTUInfo.TuningControls.Find(x => x.Id == 102).SupportedValues;
                List<decimal> listnew = new List<decimal>();
                bool isVRAuto = false;
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] != decimal.MaxValue)
                        listnew.Add(list[i]);
                    else
                        isVRAuto = true;
                }
                if (isVRAuto)
                {
                    if (value == decimal.MaxValue)
                    {
                        XTUInfo.myCPUData.Current_VRAuto = true;
                        XTUInfo.myCPUData.Current_VR = (int)listnew[0];//預設為第一個
                    }
                    else
                    {
                        XTUInfo.myCPUData.Current_VRAuto = false;
                        XTUInfo.myCPUData.Current_VR = (int)value;
                    }
                }
                else
                {
                    XTUInfo.myCPUData.Current_VRAuto = false;
                    XTUInfo.myCPUData.Current_VR = (int)value;
                }
                ini.Write("AUTO", isVRAuto.ToString(), "CPU_VR");
                ini.Write("CURRENT_VALUE", XTUInfo.myCPUData.Current_VR.ToString(), "CPU_VR");
            }

            // A nonzero active value on control 2 means mode on. Control 34 supplies the offset,
            // and the override written is 0 when mode is off. Control 34 is looked up without a
            // null check.
            if (XTUInfo.TuningControls.Find(x => x.Id == 2) != null && SupportVoltage)
            {
                if (XTUInfo.TuningControls.Find(x => x.Id == 2).ActiveValue != 0)
                {
                    XTUInfo.myCPUData.Current_Voltage_mode = true;
                }
                else
                {
                    XTUInfo.myCPUData.Current_Voltage_mode = false;
                }
                value = XTUInfo.TuningControls.Find(x => x.Id == 34).ActiveValue;
                list = XTUInfo.TuningControls.Find(x => x.Id == 34).SupportedValues;
                XTUInfo.myCPUData.Current_Voltage_Offset = (int)value;
                ini.Write("MODE", XTUInfo.myCPUData.Current_Voltage_mode.ToString(), "Voltage");
                ini.Write("CURRENT_VALUE", XTUInfo.myCPUData.Current_Voltage_Offset.ToString(), "Voltage_Offset");
                value = XTUInfo.TuningControls.Find(x => x.Id == 2).ActiveValue;
                list = XTUInfo.TuningControls.Find(x => x.Id == 2).SupportedValues;
                if (XTUInfo.myCPUData.Current_Voltage_mode)
                    XTUInfo.myCPUData.Current_Voltage_override = (int)value;
                else
                    XTUInfo.myCPUData.Current_Voltage_override = 0;
                ini.Write("CURRENT_VALUE", XTUInfo.myCPUData.Current_Voltage_override.ToString(), "Voltage_Override");
            }

            // Only core 1 also stores its full supported list, MaxValue not removed. Cores 2–8
            // below store just their current ratio.
            if (XTUInfo.TuningControls.Find(x => x.Id == 29) != null)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 29).ActiveValue;
                list = XTUInfo.TuningControls.Find(x => x.Id == 29).SupportedValues;
                XTUInfo.myCPUData.Current_Ratio1 = (int)value;
                ini.Write("DATALIST_COUNT", list.Count.ToString(), "CPU_Core_1");
                for (int i = 0; i < list.Count; i++)
                {
                    string mystr = "DATALIST_" + i.ToString();
                    ini.Write(mystr, list[i].ToString(), "CPU_Core_1");
                }
                ini.Write("CURRENT_RATIO", XTUInfo.myCPUData.Current_Ratio1.ToString(), "CPU_Core_1");
            }

            if (XTUInfo.TuningControls.Find(x => x.Id == 76) != null)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 76).ActiveValue;
                // An active cache ratio of 0 is replaced by the control's DefaultValue before it
                // is stored.
                if (value == 0)
                    value = XTUInfo.TuningControls.Find(x => x.Id == 76).DefaultValue;
                XTUInfo.myCPUData.Current_CacheRatio = (int)value;
                ini.Write("CURRENT_CACHE_RATIO", XTUInfo.myCPUData.Current_CacheRatio.ToString(), "CACHE");
            }

            if (XTUInfo.TuningControls.Find(x => x.Id == 30) != null)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 30).ActiveValue;
                XTUInfo.myCPUData.Current_Ratio2 = (int)value;
                ini.Write("CURRENT_RATIO", XTUInfo.myCPUData.Current_Ratio2.ToString(), "CPU_Core_2");
            }

            if (XTUInfo.TuningControls.Find(x => x.Id == 31) != null)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 31).ActiveValue;
                XTUInfo.myCPUData.Current_Ratio3 = (int)value;
                ini.Write("CURRENT_RATIO", XTUInfo.myCPUData.Current_Ratio3.ToString(), "CPU_Core_3");
            }
            if (XTUInfo.TuningControls.Find(x => x.Id == 32) != null)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 32).ActiveValue;
                XTUInfo.myCPUData.Current_Ratio4 = (int)value;
                ini.Write("CURRENT_RATIO", XTUInfo.myCPUData.Current_Ratio4.ToString(), "CPU_Core_4");
            }
            if (XTUInfo.TuningControls.Find(x => x.Id == 42) != null)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 42).ActiveValue;
                XTUInfo.myCPUData.Current_Ratio5 = (int)value;
                ini.Write("CURRENT_RATIO", XTUInfo.myCPUData.Current_Ratio5.ToString(), "CPU_Core_5");
            }
            if (XTUInfo.TuningControls.Find(x => x.Id == 43) != null)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 43).ActiveValue;
                XTUInfo.myCPUData.Current_Ratio6 = (int)value;
                ini.Write("CURRENT_RATIO", XTUInfo.myCPUData.Current_Ratio6.ToString(), "CPU_Core_6");
            }
            if (XTUInfo.TuningControls.Find(x => x.Id == 96) != null)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 96).ActiveValue;
                XTUInfo.myCPUData.Current_Ratio7 = (int)value;
                ini.Write("CURRENT_RATIO", XTUInfo.myCPUData.Current_Ratio7.ToString(), "CPU_Core_7");
            }
            if (XTUInfo.TuningControls.Find(x => x.Id == 97) != null)
            {
                value = XTUInfo.TuningControls.Find(x => x.Id == 97).ActiveValue;
                XTUInfo.myCPUData.Current_Ratio8 = (int)value;
                ini.Write("CURRENT_RATIO", XTUInfo.myCPUData.Current_Ratio8.ToString(), "CPU_Core_8");
            }
        }

        /// <summary>
        /// Replaces XTUInfo with a fresh CPU_XTU, initializes it, records its fixed CPU and memory
        /// data in the INI file, and takes one reading right away so values exist before any timer
        /// tick.
        /// </summary>
        private void Init_CPU()
        {
            XTUInfo = new CC.SystemMonitor.CPU_XTU();
            XTUInfo.init_xtu();

            DebugLog.WriteDbgLog2Outlog("CPU OC Service, CPU Name: " + XTUInfo.myCPUData.CPU_NAME + " Turbo_min: " + XTUInfo.myCPUData.Turbo_min + " Turbo_max: " + XTUInfo.myCPUData.Turbo_max);
            ini.Write("CPU_NAME", XTUInfo.myCPUData.CPU_NAME, "CPUData");
            ini.Write("TURBO_MIN", XTUInfo.myCPUData.Turbo_min.ToString(), "CPUData");
            ini.Write("TURBO_MAX", XTUInfo.myCPUData.Turbo_max.ToString(), "CPUData");
            ini.Write("SPEED_MAX", XTUInfo.myMemoryData.speed_max.ToString(), "MemoryData");
            Read_CPU_Data();
        }
        /// <summary>
        /// Refreshes XTUInfo, then writes each reading into app setting 6. The offset and width
        /// pairs are contiguous: 9+4=13, 13+8=21, 21+1=22, 22+1=23, so each field starts where the
        /// previous one ends.
        /// </summary>
        private void Read_CPU_Data()
        {
            XTUInfo.Read_XTU_INFO();
            DebugLog.WriteDbgLog2Outlog("CPU OC Service, CPU frequency_speed = " + XTUInfo.myCPUData.Current_freq_speed + " CPU voltage = " + XTUInfo.myCPUData.Current_voltage + " CPU Utiliztion = "
                + XTUInfo.myCPUData.Current_usage + " CPU Temperature = " + XTUInfo.myCPUData.Current_Temp + " RAM frequency_speed = " + XTUInfo.myMemoryData.current_freq_speed);
            byte[] WriteValue = BitConverter.GetBytes(XTUInfo.myCPUData.Current_freq_speed);
            DCHU.WriteAppSettings(6, 9, 4, WriteValue);//CPU_Freq
            // Converted to double so that GetBytes yields the 8 bytes this slot's width asks for.
            double CPU_volatge = Convert.ToDouble(XTUInfo.myCPUData.Current_voltage);
            WriteValue = BitConverter.GetBytes(CPU_volatge);
            DCHU.WriteAppSettings(6, 13, 8, WriteValue);//CPU_Volatge
            WriteValue = BitConverter.GetBytes(XTUInfo.myCPUData.Current_usage);
            DCHU.WriteAppSettings(6, 21, 1, WriteValue);//CPU_Utilize
            WriteValue = BitConverter.GetBytes(XTUInfo.myCPUData.Current_Temp);
            DCHU.WriteAppSettings(6, 22, 1, WriteValue);//CPU_Temperatire
            WriteValue = BitConverter.GetBytes(XTUInfo.myMemoryData.current_freq_speed);
            DCHU.WriteAppSettings(6, 23, 4, WriteValue);//RAM_Freq
        }
        private void Init_INIFile()
        {
            // Every reload opens the same fixed file; Init_CPU and Read_XTU_SetINFO write into it
            // and SetXTUFromInsydeBuffer reads from it.
            ini = new CC.other_Class.IniFile("XTU.ini", @"C:\ComboKey");
        }
        /// <summary>
        /// Splits the text at the first caret into program and arguments, so "tool.exe^/s" gives
        /// "tool.exe" and "/s". It resolves the program through FindFile and starts it through the
        /// shell with the "runas" verb. The original text is echoed to outlog, with "^fail" added
        /// when no file is found. Returns true only after a successful start; exceptions are logged
        /// and give false.
        /// </summary>
        public bool ExecuteProcess(string exe)
        {
            string mystrExec = "";
            string mystrExe = "";
            string finalname = "";
            bool rev = false;
            try
            {
                try
                {
                    if (exe.Contains("^"))
                    {
                        int Pos = exe.IndexOf("^");
                        mystrExec = exe.Substring(Pos + 1, exe.Length - Pos - 1);
                        mystrExe = exe.Substring(0, Pos);
                    }
                    else
                    {
                        mystrExe = exe;
                    }
                    if (FindFile(mystrExe, out finalname))
                    {
                        // FindFile returns true with redirection still off; it stays off here so
                        // the shell resolves the same path FindFile checked.
                        Wow64EnableWow64FsRedirection(false);
                        Process Proc = new Process();
                        Proc.StartInfo.FileName = finalname;
                        if (mystrExec != "")
                        {
                            Proc.StartInfo.Arguments = mystrExec;
                        }
                        Proc.StartInfo.CreateNoWindow = true;
                        Proc.StartInfo.UseShellExecute = true;
                        Proc.StartInfo.Verb = "runas";
                        Proc.Start();
                        // Close frees this Process component's resources; it neither waits for nor
                        // ends the started program.
                        Proc.Close();
                        Wow64EnableWow64FsRedirection(true);
                        outlog.WriteEntry("s^w_arg255^" + exe);
                        rev = true;
                    }
                    else
                    {
                        outlog.WriteEntry("s^w_arg255^" + exe + "^fail");
                        rev = false;
                    }
                }
                catch (Exception ex)
                {
                    outlog.WriteEntry(ex.Message, EventLogEntryType.FailureAudit);
                }
            }
            finally
            {
                // Switches redirection back on however the try block ended, including after an
                // exception.
                Wow64EnableWow64FsRedirection(true);
            }
            return rev;
        }
        /// <summary>
        /// A name with a backslash is checked as it is. A bare name is tried in strMyPath, then the
        /// System folder, then SystemX86 on a 64-bit OS; for "cmd.exe" that means strMyPath\cmd.exe
        /// first. Success returns with redirection still off, failure switches it back on and
        /// clears finalpath.
        /// </summary>
        private bool FindFile(string exe, out string finalpath)
        {
            finalpath = "";
            try
            {
                // With redirection off, the System folder path reaches the native system directory
                // even from a 32-bit process.
                Wow64EnableWow64FsRedirection(false);
                if (exe.Contains(@"\"))
                {
                    finalpath = exe;
                    if (File.Exists(finalpath))
                        return true;
                }
                else
                {
                    finalpath = strMyPath + @"\" + exe;
                    if (File.Exists(finalpath))
                        return true;

                    finalpath = Environment.GetFolderPath(Environment.SpecialFolder.System) + @"\" + exe;
                    if (File.Exists(finalpath))
                        return true;

                    if (Environment.Is64BitOperatingSystem)
                    {
                        finalpath = Environment.GetFolderPath(Environment.SpecialFolder.SystemX86) + @"\" + exe;
                        if (File.Exists(finalpath))
                            return true;
                    }
                }
            }
            catch (Exception ex)
            {
                outlog.WriteEntry(ex.Message, EventLogEntryType.FailureAudit);
            }
            Wow64EnableWow64FsRedirection(true);
            finalpath = "";
            return false;
        }
        /// <summary>
        /// Exact, case-sensitive comparison of each installed service's short name.
        /// </summary>
        public bool IsServiceInstalled(string serviceName)
        {
            ServiceController[] services = ServiceController.GetServices();
            foreach (ServiceController s in services)
            {
                if (s.ServiceName == serviceName)
                    return true;
            }
            return false;
        }
        /// <summary>
        /// Standard component disposal, followed by the base ServiceBase cleanup.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Called first in the constructor; sets the name under which the service runs.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "DCHUService";
        }
    }
}
