/*
 * Lists two targets: ValueName as 0 and ValueContent as 1.
 */
namespace BusinessLayer.Common
{
    public enum AppliedToTypeForAppSetting
    {
        ValueName=0,
        ValueContent,
    }
}
