/*
 * Gathers full native registry paths as string constants, written with the long hive names such as
 * HKEY_LOCAL_MACHINE: the three hive roots, the per-user Classes key, the RegisteredApplications
 * keys, and the Clients keys that list default browser, mail, media, messaging and Java handlers.
 */
namespace BusinessLayer.Common.Constants
{
    public class NativeRegistryKeys
    {
        public const string CurrentUser = @"HKEY_CURRENT_USER";
        public const string LocalMachine = @"HKEY_LOCAL_MACHINE";
        public const string Users = @"HKEY_USERS";

        public const string CurrentUserClasses = @"HKEY_CURRENT_USER\SOFTWARE\Classes";

        public const string RegisteredApplicationsMachine = @"HKEY_LOCAL_MACHINE\SOFTWARE\RegisteredApplications";
        public const string RegisteredApplicationsUser = @"HKEY_CURRENT_USER\SOFTWARE\RegisteredApplications";

        /// <summary>
        /// The Wow6432Node variants are the keys where 64-bit Windows redirects the SOFTWARE view
        /// of 32-bit applications.
        /// </summary>
        public const string RegisteredWow64ApplicationsMachine = @"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\RegisteredApplications";
        public const string RegisteredWow64ApplicationsUser = @"HKEY_CURRENT_USER\SOFTWARE\Wow6432Node\RegisteredApplications";

        public const string SoftwareClientsBrowser = @"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\StartMenuInternet";
        public const string SoftwareClientsEmailClient = @"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\Mail";
        public const string SoftwareClientsMediaPlayer = @"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\Media";
        public const string SoftwareClientsInstantMessaging = @"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\IM";
        public const string SoftwareClientsJavaVm = @"HKEY_LOCAL_MACHINE\SOFTWARE\Clients\JavaVM";
    }
}
