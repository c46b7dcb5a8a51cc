/*
 * Writes a text entry to the OutLog event log under the PowerBIOSServer_Out source, only when both
 * the OutLog and PowerBiosServerLog logs already exist; otherwise nothing is written and false is
 * returned.
 */
using System.Diagnostics;

namespace DCHUService
{
    internal class DebugLog
    {
        public static bool IsOutLogSourceExist()
        {
            return EventLog.Exists("OutLog");
        }

        public static bool IsPowerBiosServerLogSourceExist()
        {
            return EventLog.Exists("PowerBiosServerLog");
        }

        public static bool WriteDbgLog2Outlog(string log)
        {
            if (!EventLog.Exists("OutLog") || !EventLog.Exists("PowerBiosServerLog"))
            {
                return false;
            }

            // A new EventLog is built on each call rather than kept in a field.
            EventLog dbgLog = new EventLog();
            dbgLog.Source = "PowerBIOSServer_Out";
            dbgLog.Log = "OutLog";
            dbgLog.WriteEntry(log);
            dbgLog.Dispose();
            return true;
        }
    }
}
