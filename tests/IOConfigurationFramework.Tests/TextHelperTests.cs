using System.IO;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationFramework;
using Xunit;

namespace IOConfigurationFramework.Tests
{
    public class TextHelperTests
    {
        [Fact]
        public void LocalizedMessageIsFormattedFromTheStringFileAndAMissingKeyGivesTheKey()
        {
            var engine = new Engine(Path.Combine(Path.GetTempPath(), "iocfg-text"));
            Assert.Equal("Failed to monitor the device DMM1: busy",
                IOConfigFrameworkUtil.GetLocalizedErrorMessage(engine, "FAILED_TO_MONITOR_DEVICE", "DMM1", "busy"));
            Assert.Equal("Cfg", IOConfigFrameworkUtil.GetLocalizedStr(engine, "IO_CONFIGURATION_STEPTYPE", "DEFAULT_CONFIGURATION_NAME_FORMAT", "Cfg"));
            Assert.Equal("NO_SUCH_KEY", IOConfigFrameworkUtil.GetLocalizedErrorMessage(engine, "NO_SUCH_KEY", "x"));
        }
    }
}
