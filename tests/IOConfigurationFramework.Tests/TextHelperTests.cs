/*
 * Tests for the text helpers of IOConfigFrameworkUtil, imported statically. They use a separate
 * engine rooted in a temporary folder rather than the shared host fixture. They check localized
 * message formatting, session description strings, and names derived from display names and file
 * paths.
 */
using System.IO;
using NationalInstruments.TestStand.Interop.API;
using NationalInstruments.TestStand.IOConfigurationFramework;
using Xunit;
using static NationalInstruments.TestStand.IOConfigurationFramework.IOConfigFrameworkUtil;

namespace IOConfigurationFramework.Tests
{
    public class TextHelperTests
    {
        /// <summary>
        /// xUnit builds a new class instance for every test, so each test gets its own engine.
        /// </summary>
        readonly Engine _mEngine = new Engine(Path.Combine(Path.GetTempPath(), "iocfg-text"));

        [Fact]
        public void LocalizedMessageIsFormattedFromTheStringFileAndAMissingKeyGivesTheKey()
        {
            Assert.Equal("Failed to monitor the device DMM1: busy", GetLocalizedErrorMessage(_mEngine, "FAILED_TO_MONITOR_DEVICE", "DMM1", "busy"));
            Assert.Equal("Cfg", GetLocalizedStr(_mEngine, "IO_CONFIGURATION_STEPTYPE", "DEFAULT_CONFIGURATION_NAME_FORMAT", "Cfg"));
            // A missing key gives back the key itself.
            Assert.Equal("NO_SUCH_KEY", GetLocalizedErrorMessage(_mEngine, "NO_SUCH_KEY", "x"));
            // Too few arguments for the pattern's two placeholders gives an error text that quotes
            // the pattern instead of throwing.
            Assert.StartsWith("Error formatting \"Failed to monitor the device {0}: {1}\"", GetLocalizedErrorMessage(_mEngine, "FAILED_TO_MONITOR_DEVICE", "DMM1"));
        }

        [Fact]
        public void SessionTextsAreBuiltFromTheirParts()
        {
            // Verbose puts the name first with labelled parts in braces, while Concise joins the
            // parts with semicolons and drops the name.
            Assert.Equal("A {Type:DMM; Location:Dev1; Model:M; Channel(s):0,1}", GetFormattedSessionDescription(DescriptionType.Verbose, "A", "DMM", "M", "Dev1", "0,1", ""));
            Assert.Equal("DMM;Dev1;M;0,1", GetFormattedSessionDescription(DescriptionType.Concise, "A", "DMM", "M", "Dev1", "0,1", null));
            Assert.Equal("A {Bench meter}", GetFormattedSessionDescription(DescriptionType.ConciseWithName, "A", "DMM", "M", "Dev1", "", "Bench meter"));
            // VerboseWithId with no extra text gives an empty string.
            Assert.Equal(string.Empty, GetFormattedSessionDescription(DescriptionType.VerboseWithId, "A", "DMM", "M", "Dev1", "", ""));

            // The empty channel part is left out, giving three parts; a blank model in the next
            // line makes the whole result empty.
            Assert.Equal("DMM;Dev1;M", GetIOSessionVariableDesc(_mEngine, false, 0, "A", "DMM", "M", "Dev1", "", ""));
            Assert.Equal(string.Empty, GetIOSessionVariableDesc(_mEngine, false, 0, "A", "DMM", " ", "Dev1", "", ""));
            Assert.False(IsIOSessionVarNotConfigured(true, 0, "", ""));
            Assert.False(IsIOSessionVarNotConfigured(false, 1, "", ""));

            // Drops the bracketed suffix and surrounding spaces before adding the given extension.
            Assert.Equal("Cfg.sfp", GetFileNameFromDisplayName("Cfg [2026-12-14]", "sfp"));
            Assert.Equal("Cfg.sfp", GetFileNameFromDisplayName(" Cfg ", "sfp"));
            // Strips the directory; the extension is kept only when the second argument is true.
            Assert.Equal("Bench", GetIOConfigName("/depot/Bench.sfp"));
            Assert.Equal("Bench.sfp", GetIOConfigName("/depot/Bench.sfp", true));
        }
    }
}
