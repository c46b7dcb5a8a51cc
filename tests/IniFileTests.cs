/*
 * Checks how IniFile lays out and reads back keys: a rewritten key keeps its line, a new key joins
 * its section's existing header, and a missing key or section reads as an empty string.
 */
using System;
using System.IO;
using CC.other_Class;
using Xunit;

namespace DCHUService.Tests
{
    public class IniFileTests
    {
        [Fact]
        public void WriteKeepsEachKeyInItsOwnSection()
        {
            // A fresh folder per run, so no file left by an earlier run changes the expected
            // lines.
            string folder = Path.Combine(Path.GetTempPath(), "ini-" + Guid.NewGuid().ToString("N"));
            IniFile ini = new IniFile("XTU.ini", folder);
            Assert.Equal("", ini.Read("CURRENT_VALUE", "Voltage_Offset"));

            ini.Write("CURRENT_VALUE", "1", "Voltage_Offset");
            ini.Write("CURRENT_VALUE", "2", "Voltage_Override");
            ini.Write("CURRENT_VALUE", "-50", "Voltage_Offset");
            ini.Write("MIN", "-250", "Voltage_Offset");

            Assert.Equal(new[] { "[Voltage_Offset]", "CURRENT_VALUE=-50", "MIN=-250", "[Voltage_Override]", "CURRENT_VALUE=2" }, File.ReadAllLines(Path.Combine(folder, "XTU.ini")));
            Assert.Equal("2", ini.Read("CURRENT_VALUE", "Voltage_Override"));
            Assert.Equal("", ini.Read("MIN", "Voltage_Override"));
            Assert.Equal("", ini.Read("CURRENT_VALUE", "Voltage"));
        }
    }
}
