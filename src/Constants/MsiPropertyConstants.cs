/*
 * Collects the names of standard Windows Installer properties, such as ProductCode, UpgradeCode
 * and ProductVersion, as string constants so every caller uses one spelling.
 */
namespace BusinessLayer.Common.Constants
{
    public class MsiPropertyConstants
    {
        public const string ProductCode = "ProductCode";
        public const string UpgradeCode = "UpgradeCode";
        public const string ProductName = "ProductName";
        public const string Manufacturer = "Manufacturer";
        public const string ProductVersion = "ProductVersion";
        public const string ProductLanguage = "ProductLanguage";
        public const string InstallSource = "InstallSource";
    }
}
