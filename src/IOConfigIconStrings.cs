/*
 * Holds relative icon file paths, all under an IOConfigurationSteps folder, for the I/O
 * configuration steps and their editor states.
 */
namespace NationalInstruments.TestStand.IOConfigurationFramework
{
    public static class IOConfigIconStrings
    {
        /// <summary>
        /// These paths have no drive or root and use backslashes, so they must be combined with a
        /// base directory before use.
        /// </summary>
        public const string CreateSessionStepsIcon = @"IOConfigurationSteps\OpenSession.ico";

        public const string CloseSessionStepsIcon = @"IOConfigurationSteps\CloseSession.ico";

        public const string CloseAllSession = @"IOConfigurationSteps\CloseAllSessions.ico";

        public const string EditIOSessionInfo = @"IOConfigurationSteps\EditSessionInfo.ico";        

        public const string NoIOConfigEditorFound = @"IOConfigurationSteps\NoIOConfigEditorPlugin.ico";

        public const string IgnoreErrors = @"IOConfigurationSteps\IgnoreErrors.ico";

        public const string SelectLogicalName = @"IOConfigurationSteps\SelectLogicalName.ico";

        public const string ApplyConfigurationStepsIcon = @"IOConfigurationSteps\ApplyConfiguration.ico";
    }    
}
