/*
 * Holds fixed folder names (temp, App-V and Profiles) as shared string constants.
 */
namespace BusinessLayer.Common.Constants
{
    public class FolderNameConstants
    {
        public const string TempFolderName = "temp";
        public const string AppV5FolderName = "App-V";
        public const string ProfilesFolderName = "Profiles";
    }
}
