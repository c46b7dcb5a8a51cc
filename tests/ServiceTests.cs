/*
 * Drives one running Service1 from outside: commands go in as entries to the PowerBiosServerSource
 * event source, and results are polled from the OutLog event log, XTU.ini and the InsydeDCHU.bin
 * store. Every test shares the service, working directory and store, so helpers reset the byte
 * they wait on before sending a command.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using CC.other_Class;
using Xunit;

namespace DCHUService.Tests
{
    // One service for the job tests, created and started as Main does in a DEBUG build, in a
    // folder of its own: its event logs, the firmware stand-in's store and C:/ComboKey/XTU.ini.
    public class ServiceFixture
    {
        public readonly Service1 Service;

        public ServiceFixture()
        {
            string folder = Path.Combine(Path.GetTempPath(), "dchu-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            // The working directory is process-wide, so relative paths here and in the tests, such
            // as InsydeDCHU.bin and launch.sh, resolve to this folder.
            Directory.SetCurrentDirectory(folder);
            // Under Mono this keeps the event logs as files in the folder, so entries from other
            // runs are not read back.
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(folder, "eventlog"));
            // Written before the service starts, so its start-up reading of this offset yields the
            // WMI16=4242 the first test waits for.
            ServiceTests.Store(65536 + 16 * 4, BitConverter.GetBytes(4242));
            Service = new Service1();
            Service.OnDebug();
        }
    }

    public class ServiceTests : IClassFixture<ServiceFixture>
    {
        /// <summary>
        /// Page 6 starts at byte 1536 of the store; the offsets added to it are positions within
        /// that page.
        /// </summary>
        private const int Page6 = 6 * 256;

        [Fact]
        public void StartLogsFirmwareDataAndLaunchesTray()
        {
            Assert.True(WaitFor(() => Messages("OutLog").Contains("DCHU Service, WMI16=4242")));
            Assert.Contains("Service start", Messages("OutLog"));
            Assert.Contains("Service start", Messages("PowerBiosServerLog"));
            Assert.Contains(Messages("OutLog"), m => m.StartsWith("s^w_arg255^") && m.Contains("ComboKeyTray.exe"));
        }

        [Fact]
        public void LaunchRunsProgramOnceWithArguments()
        {
            File.WriteAllText("launch.sh", "#!/bin/sh\necho \"$@\" >> launched.txt\n");
            // The script appends its arguments as one line to launched.txt, so the file's lines
            // count the launches.
            Process.Start("chmod", "+x launch.sh").WaitForExit();
            // A malformed entry fails in the handler, which must not then answer each later entry twice.
            Send("^w_arg255");
            // Waiting for the rerun message keeps the next entries from arriving before the
            // handler has dealt with the malformed one.
            Assert.True(WaitFor(() => Messages("OutLog").Contains("exp:inlog inlog rerun")));
            // Only start number 255 launches.
            Send("w_arg7^launch.sh^seven");
            Send("w_arg255^launch.sh^one two");
            Assert.True(WaitFor(() => Messages("OutLog").Contains("s^w_arg255^launch.sh^one two")));
            // The pause gives a second launch, or one from the w_arg7 entry, time to happen; a
            // single line shows neither did.
            Thread.Sleep(1500);
            Assert.Equal(new[] { "one two" }, File.ReadAllLines("launched.txt"));
        }

        [Fact]
        public void LaunchOfMissingProgramAnswersFail()
        {
            Send("w_arg255^missing.exe");
            Assert.True(WaitFor(() => Messages("OutLog").Contains("s^w_arg255^missing.exe^fail")));
        }

        [Fact]
        public void ReloadWritesXtuIniAndPage6()
        {
            // Two reloads giving the same line count show that the second rewrites the keys
            // instead of adding lines.
            Reload();
            string[] first = File.ReadAllLines(@"C:/ComboKey/XTU.ini");
            Reload();
            string[] second = File.ReadAllLines(@"C:/ComboKey/XTU.ini");
            Assert.Equal(first.Length, second.Length);
            foreach (string section in new[] { "CPUData", "MemoryData", "PowerLimit_1", "PowerLimit_Time", "PowerLimit_2", "CPU_VR", "Voltage", "Voltage_Offset", "Voltage_Override", "CPU_Core_1", "CPU_Core_2", "CPU_Core_3", "CPU_Core_4", "CPU_Core_5", "CPU_Core_6", "CPU_Core_7", "CPU_Core_8", "CACHE" })
            {
                Assert.Contains("[" + section + "]", second);
            }
            Assert.Contains("TURBO_MAX=50", second);
            // 2933 is the library's memory frequency reading, stored as a four-byte integer at
            // offset 23 of page 6.
            Assert.Equal(2933, BitConverter.ToInt32(Load(Page6 + 23, 4), 0));
        }

        [Fact]
        public void PerSecondUpdateCopiesReadingsUntilStopped()
        {
            Reload();
            // Expected reading is the ratio times 100, as CpuFrequency computes it; a ratio of 45
            // gives 4500.
            int frequency = int.Parse(Ini().Read("CURRENT_RATIO", "CPU_Core_1")) * 100;
            // Zeroed first so the wait passes only once the update has written a fresh reading.
            Store(Page6 + 9, new byte[4]);
            Send("clevocpuoc^104");
            Assert.True(WaitFor(() => BitConverter.ToInt32(Load(Page6 + 9, 4), 0) == frequency));
            Assert.Equal(1, Load(Page6 + 254, 1)[0]);

            StopUpdate();
            Thread.Sleep(200);
            Store(Page6 + 9, new byte[4]);
            // 1.5 seconds spans more than one per-second update, so a still-running update would
            // have overwritten the zero.
            Thread.Sleep(1500);
            Assert.Equal(0, BitConverter.ToInt32(Load(Page6 + 9, 4), 0));
        }

        [Fact]
        public void SaveAppliesPage6ValuesToXtu()
        {
            Reload();
            Store(Page6 + 33, BitConverter.GetBytes(55));
            Store(Page6 + 53, new byte[] { 30 });
            Store(Page6 + 73, new byte[] { 1 });
            // Voltage override 12.5: mantissa 1250, exponent 2.
            Store(Page6 + 97, BitConverter.GetBytes(1250));
            Store(Page6 + 101, new byte[] { 2 });
            Send("clevocpuoc^106");
            // Waiting for the finished message keeps the next reload from reading values before
            // they are applied.
            Assert.True(WaitFor(() => Messages("OutLog").Contains("DCHU Service, clevocpuoc^106, save Finished.")));
            Reload();
            IniFile ini = Ini();
            Assert.Equal("55", ini.Read("CURRENT_VALUE", "PowerLimit_1"));
            Assert.Equal("30", ini.Read("CURRENT_RATIO", "CPU_Core_1"));
            Assert.Equal("True", ini.Read("MODE", "Voltage"));
            Assert.Equal("12", ini.Read("CURRENT_VALUE", "Voltage_Override"));
        }

        // Reload, done when it sets page 6 byte 255 back to 1.
        private static void Reload()
        {
            // Cleared first; otherwise the 1 left by an earlier reload would end the wait at once.
            Store(Page6 + 255, new byte[1]);
            Send("clevocpuoc^107");
            Assert.True(WaitFor(() => Load(Page6 + 255, 1)[0] == 1));
        }

        // Update per second off, done when it sets page 6 byte 254 back to 0.
        private static void StopUpdate()
        {
            // Set to 1 first, so the wait passes only when the service clears it.
            Store(Page6 + 254, new byte[] { 1 });
            Send("clevocpuoc^105");
            Assert.True(WaitFor(() => Load(Page6 + 254, 1)[0] == 0));
        }

        private static IniFile Ini()
        {
            return new IniFile("XTU.ini", @"C:\ComboKey");
        }

        private static void Send(string command)
        {
            EventLog.WriteEntry("PowerBiosServerSource", command);
        }

        private static string[] Messages(string log)
        {
            return new EventLog(log).Entries.Cast<EventLogEntry>().Select(e => e.Message.Trim()).ToArray();
        }

        private static bool WaitFor(Func<bool> condition)
        {
            // Polls every 100 ms and returns false after 15 seconds, so the calling Assert.True
            // fails instead of hanging.
            DateTime until = DateTime.Now.AddSeconds(15);
            while (!condition())
            {
                if (DateTime.Now > until)
                {
                    return false;
                }
                Thread.Sleep(100);
            }
            return true;
        }

        // The firmware stand-in's store, InsydeDCHU.bin in the working directory.
        internal static void Store(int position, byte[] data)
        {
            // OpenOrCreate lets the fixture create the file before the service exists, and
            // FileShare.ReadWrite allows other handles to stay open on it.
            using (FileStream file = new FileStream("InsydeDCHU.bin", FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
            {
                file.Position = position;
                file.Write(data, 0, data.Length);
            }
        }

        private static byte[] Load(int position, int length)
        {
            byte[] data = new byte[length];
            using (FileStream file = new FileStream("InsydeDCHU.bin", FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                file.Position = position;
                file.Read(data, 0, length);
            }
            return data;
        }
    }
}
