/*
 * Holds lowercase file extension strings as compile-time constants, each including its leading
 * dot.
 */
namespace BusinessLayer.Common.Constants
{
    /// <summary>
    /// Being const, these values are copied into callers at compile time, so changing one requires
    /// rebuilding every assembly that uses it.
    /// </summary>
    public static class FileExtentionConstants
    {
        public const string Msi = ".msi";
        public const string Mgp = ".mgp";
        public const string Cme = ".cme";
        public const string Mst = ".mst";
        public const string Mgsn = ".mgsn";
        public const string Vbs = ".vbs";
        public const string Xml = ".xml";
        public const string Exe = ".exe";
        public const string Com = ".com";
        public const string Cmd = ".cmd";
        public const string Ico = ".ico";
        public const string Bat = ".bat";
        public const string Lnk = ".lnk";
        public const string Profile = ".profile";
        public const string Url = ".url";
        public const string Appv = ".appv";
    }
}
