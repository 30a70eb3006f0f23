/*
 * Lists three shortcut targets: Desktop (0), QuickLaunch (1) and Uninstall (2).
 */
namespace BusinessLayer.Common
{
    public enum AppliedToTypeForShotcuts
    {
        Desktop=0,
        QuickLaunch,
        Uninstall,
    }
}
