/*
 * Lists five categories numbered 0 to 4, from AppSetting to AppendedFiles.
 */
namespace BusinessLayer.Common
{
    public enum RegExpType
    {
        AppSetting = 0,
        FileExtension,
        Shortcuts,
        IniFiles,
        AppendedFiles,
    }
}
