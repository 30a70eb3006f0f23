/*
 * Builds uniform start and completion log messages by inserting one of the bracketed operation
 * tags, plus optional text and elapsed time, into fixed format strings.
 */
namespace BusinessLayer.Common.Constants
{
    /// <summary>
    /// Project's standardized tags for easier diagnostic
    /// </summary>
    public static class PerfomanceTag
    {
        /// <summary>
        /// Placeholder {0} takes the tag and {1} the optional info, so a call without info still
        /// ends in a trailing space.
        /// </summary>
        private const string StartMarker = "{0} Started {1}";
        private const string CompleteMarker = "{0} Completed: {1}; {2}";

        public const string MonitoringTag = "[Monitoring]";
        public const string ExportFilesTag = "[ExportFiles]";
        public const string ExportRegistryTag = "[ExportRegistry]";
        public const string ImportFolderTag = "[ImportFolder]";
        public const string ImportFilesTag = "[ImportFiles]";
        public const string ImportRegistryTag = "[ImportRegistry]";
        public const string SavePackageTag = "[SavePackage]";
        public const string ParseDirectoriesAndFilesTag = "[ParseDirectoriesAndFiles]";
        public const string BuildMsiTag = "[BuildMsi]";
        public const string MakeCabTag = "[MakeCab]";
        public const string FillTableTag = "[FillTable]";
        public const string WriteToMsidbTag = "[WriteToMSIDB]";

        /// <summary>
        /// Null and empty info both become an empty string, so GetStartTag("[BuildMsi]") yields
        /// "[BuildMsi] Started ".
        /// </summary>
        public static string GetStartTag(string tag, string optionalInfo = null) =>
            string.Format(StartMarker, tag, string.IsNullOrEmpty(optionalInfo) ? string.Empty : optionalInfo);

        /// <summary>
        /// Elapsed uses TimeSpan's default text, so 1.5 seconds gives "[BuildMsi] Completed:
        /// 00:00:01.5000000; ".
        /// </summary>
        public static string GetCompletedTag(string tag, System.TimeSpan elapsed, string optionalInfo = null) =>
            string.Format(CompleteMarker, tag, elapsed, string.IsNullOrEmpty(optionalInfo) ? string.Empty : optionalInfo);
    }
}
