/*
 * Loads snapshot settings once, when the class is first used, and keeps them in static state that
 * the rest of the program reads. The static constructor resolves the user's documents folder and
 * calls LoadConfiguration. That method reads snapshot.config from the application directory for
 * defaults: folders, size limits, file and app-setting regex filters, WQL queries, code pages,
 * printer keys and avoided permission groups. It then overlays the per-user snapshot.config
 * through LoadPerUserConfig, which also rebuilds ProgressState, the ordered list of scan, save and
 * compare steps with their selection. SavePerUserConfig and SaveScannedResourceList write user
 * choices back, while CheckFileRegExp and CheckAppSettingRegExp answer filter queries with an
 * include-unless-excluded rule.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Management;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Messaging;
using BusinessLayer.Common.Utils;
using Microsoft.Win32;
using ZetaLongPaths;

namespace BusinessLayer.Common.Configurations
{
    /// <summary>
    /// All members are static, so the first access to any of them runs the static constructor,
    /// which reads the registry, parses XML files, creates directories and runs a WMI query. An
    /// exception there surfaces as a TypeInitializationException.
    /// </summary>
    public static class SnapshotConfiguration
    {
        /// <summary>
        /// Fallback for MaxIniFileSize when the global file has no MaxIniFileSize element or its
        /// text does not parse as an unsigned integer.
        /// </summary>
        private const uint DefaultMaxIniFileSize = 0xFFFF;
        /// <summary>
        /// Fallback for MaxRegStringVal, used under the same conditions as DefaultMaxIniFileSize.
        /// </summary>
        private const uint DefaultMaxRegStringVal = 2048;

        /// <summary>
        /// Root element of the application-directory config, kept so GetConfigurationNode can hand
        /// out its child sections. It stays null when that file is absent or has no root.
        /// </summary>
        private static XElement _configRoot;
        /// <summary>
        /// Nodes that asked for their section through GetConfigurationNode, in request order. The
        /// same node is appended again on each call. SaveNodes walks this list, and
        /// LoadConfiguration empties it.
        /// </summary>
        private static readonly LinkedList<IConfigurationNode> _configurationNodes = new LinkedList<IConfigurationNode>();

        /// <summary>
        /// The order here matters. SetupCaptureFolderName and DocumentsFolder must be set before
        /// LoadConfiguration, because SnapShotFolder and PerUserPackage are built from them. The
        /// collections must also exist first, because LoadConfiguration calls
        /// AvoidedPermissionGroups.Clear and ReloadAppSettingsRegExps calls
        /// AppSettingsRegExps.Clear without null checks.
        /// </summary>
        static SnapshotConfiguration()
        {
            SetupCaptureFolderName = "SetupCapture";

            try
            {
                // Reads the Personal value under the current user's Shell Folders key. A missing
                // key or value makes OpenSubKey or GetValue return null, and the resulting
                // exception sends control to the catch block.
                DocumentsFolder = Registry.CurrentUser.OpenSubKey(@"Software\Microsoft\Windows\CurrentVersion\Explorer\Shell Folders", false).GetValue("Personal").ToString();
            }
            catch
            {
                // Fallback path: the user profile folder with Documents appended.
                DocumentsFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Documents");
            }

            VendorMSIsProperties = new SortedDictionary<string, SortedDictionary<string, string>>();
            AvoidedPermissionGroups = new HashSet<string>();
            AppSettingsRegExps = new List<AppSettingsRegExp>();
            LoadConfiguration();
        }

        #region properties

        /// <summary>
        /// Compiled form of AppSettingRegExp, rebuilt by ReloadAppSettingsRegExps. It holds only
        /// entries whose AppliedTo names an AppliedToTypeForAppSetting member and whose pattern
        /// compiled.
        /// </summary>
        public static List<AppSettingsRegExp> AppSettingsRegExps { get; private set; }

        /// <summary>
        /// Registry key prefixes read from Printers/KeysForExclude/Key value attributes.
        /// LoadConfiguration adds three Print\Printers keys when the file gives none.
        /// </summary>
        public static List<string> PrinterKeysForExclude { get; set; }

        /// <summary>
        /// Maps a code page Id to its Description from CodePageList/CodePage elements. A repeated
        /// Id makes Dictionary.Add throw while loading.
        /// </summary>
        public static Dictionary<int, string> CodePageList { get; set; }

        /// <summary>
        /// Created empty in the static constructor. The outer and inner maps are sorted by key with
        /// the default string comparer.
        /// </summary>
        public static SortedDictionary<string, SortedDictionary<string, string>> VendorMSIsProperties { get; private set; }

        /// <summary>
        /// SID strings from Permissions/AvoidedGroups/group elements. As a HashSet it keeps one
        /// copy of a repeated SID.
        /// </summary>
        public static HashSet<string> AvoidedPermissionGroups { get; private set; }

        /// <summary>
        /// Replaced by each LoadScannedResourceList call. Items are added in this order: local
        /// drives, registry roots, permissions, devices, services, zipping, deleting, then the four
        /// comparing steps.
        /// </summary>
        public static SnapshotProgress ProgressState { get; private set; }

        /// <summary>
        /// Volumes found by the WQLLocalDrives query. The list instance is reused and refilled by
        /// ListLocalDrives.
        /// </summary>
        public static List<ScannedItem> LocalDrives { get; private set; }

        /// <summary>
        /// The three fixed registry roots from ListRegistryRoots. The list instance is reused
        /// across reloads.
        /// </summary>
        public static List<ScannedItem> RegistryRoots { get; private set; }

        /// <summary>
        /// Builds a new list on each read, holding the Comparing items of ProgressState in
        /// insertion order. With a normal load these are MsiGenComparing, PermissionsComparing,
        /// FileRegistryComparing and FilteringProcess. It throws if ProgressState has not been
        /// built.
        /// </summary>
        public static List<ScannedItem> CompareSteps
        {
            get { return ProgressState.ScannedItems.Where(item => item.Type == SnapshotStepType.Comparing).ToList(); }
        }

        public static bool AbortSnapshoting { get; set; }

        /// <summary>
        /// This step object and the others below are also entries of ProgressState.ScannedItems.
        /// Changing their IsSelected or State therefore changes the counts that SnapshotProgress
        /// reports.
        /// </summary>
        public static ScannedItem DevicesSnapshot { get; private set; }

        public static ScannedItem ServicesSnapshot { get; private set; }

        public static ScannedItem PermissionsSnapshot { get; private set; }

        /// <summary>
        /// One of four Comparing steps. They are always created selected, and their selection is
        /// not saved to the per-user file.
        /// </summary>
        public static ScannedItem MsiGenComparing { get; private set; }

        public static ScannedItem PermissionsComparing { get; private set; }

        public static ScannedItem FileRegistryComparing { get; private set; }

        public static ScannedItem FilteringProcess { get; private set; }

        public static ScannedItem ZippingProcess { get; private set; }

        public static ScannedItem DeletingTrashProcess { get; private set; }

        /// <summary>
        /// Always derived as SnapShotFolderSysTracer plus a backslash and SetupCaptureFolderName.
        /// For example, C:\Snaps gives C:\Snaps\SetupCapture.
        /// </summary>
        public static string SnapShotFolder { get; set; }

        public static string SetupCaptureFolderName { get; set; }

        /// <summary>
        /// Base snapshot folder. It defaults to PerUserPackage\Snapshots and is replaced by a
        /// non-empty SnapShotFolder element, from the global file first and then the per-user file.
        /// It is written back to that element on save.
        /// </summary>
        public static string SnapShotFolderSysTracer { get; set; }

        public static string SySTracerSnapShotFolder1 { get; set; }

        public static string SySTracerSnapShotFolder2 { get; set; }

        /// <summary>
        /// Resolved by PathUtils.NormilizePath from the global MsiShortcutFolder element text, or
        /// from an empty string when the element is absent. A relative AdditionalTools path and the
        /// application base directory are passed as the other arguments.
        /// </summary>
        public static string MsiShortcutFolder { get; set; }

        /// <summary>
        /// Taken from the global file or DefaultMaxIniFileSize. The per-user file overrides it only
        /// with a value that parses.
        /// </summary>
        public static uint MaxIniFileSize { get; set; }

        public static uint MaxRegStringVal { get; set; }

        /// <summary>
        /// ini filters. The global file fills this list, and a per-user FilesRegExp element
        /// replaces it. CheckFileRegExp skips entries whose AppliedTo starts with Content.
        /// </summary>
        public static List<RegExpData> IniFileRegExps { get; set; }

        /// <summary>
        /// appended filters, read only from the global file.
        /// </summary>
        public static List<RegExpData> AppendedFileRegExps { get; set; }

        /// <summary>
        /// Source data for AppSettingsRegExps. Call ReloadAppSettingsRegExps after changing it, or
        /// CheckAppSettingRegExp keeps using the old patterns.
        /// </summary>
        public static List<RegExpData> AppSettingRegExp { get; set; }

        public static List<RegExpData> BinaryFileRegExps { get; set; }

        /// <summary>
        /// Named WQL queries from WQLs/wql elements. ListLocalDrives looks up the one named
        /// WQLLocalDrives.
        /// </summary>
        public static List<WmiSelect> WmiSelects { get; set; }

        /// <summary>
        /// True only when the global ScanPermissions element text, lower-cased, is exactly true.
        /// SavePerUserConfig does not persist it.
        /// </summary>
        public static bool ScanPermissions { get; set; }

        /// <summary>
        /// Set from the global file and then from the per-user MonitoringMsi element when that
        /// parses as a bool.
        /// </summary>
        public static bool MonitoringMsi { get; set; }

        /// <summary>
        /// Resolved once in the static constructor. Both per-user paths below are recomputed on
        /// every read.
        /// </summary>
        public static string DocumentsFolder { get; private set; }
        /// <summary>
        /// Per-user package folder under the documents folder. Its Snapshots subfolder is the
        /// default snapshot location.
        /// </summary>
        public static string PerUserPackage => Path.Combine(DocumentsFolder, "MSI Generator");
        /// <summary>
        /// Folder under local application data that holds the per-user snapshot.config.
        /// </summary>
        public static string PerUserStorage => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MSI Generator");

        #endregion

        /// <summary>
        /// Rebuilds AppSettingsRegExps from AppSettingRegExp. A null or empty source leaves the
        /// compiled list empty.
        /// </summary>
        public static void ReloadAppSettingsRegExps()
        {
            AppSettingsRegExps.Clear();
            if (AppSettingRegExp != null && AppSettingRegExp.Any())
            {
                foreach (var node in AppSettingRegExp)
                {
                    AppliedToTypeForAppSetting appliedTo;
                    // Enum.TryParse here is case-sensitive. An AppliedTo that is not a member
                    // name, or that is not a number, drops the entry silently.
                    if (Enum.TryParse(node.AppliedTo, out appliedTo))
                    {
                        // IsInclusion selects Inclusion, and anything else is treated as
                        // Exclusion.
                        var action = node.IsInclusion ? ActionType.Inclusion : ActionType.Exclusion;
                        var add = new AppSettingsRegExp(RegExpType.AppSetting, action, appliedTo, node.Value, description: node.Description);
                        // The AppSettingsRegExp constructor leaves RegExp null for an invalid or
                        // null pattern, so such entries are left out instead of failing later
                        // matches.
                        if (add.RegExp != null)
                        {
                            AppSettingsRegExps.Add(add);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Only patterns whose AppliedTo equals applyTo take part. With no such patterns the result
        /// is false. The value is lower-cased before matching, and each pattern is case-insensitive
        /// anyway. A null value throws as soon as a pattern of that kind is tried.
        /// </summary>
        public static bool CheckAppSettingRegExp(AppliedToTypeForAppSetting applyTo, string value)
        {
            var isMatch = false;
            var inclusion = false;
            var exclusion = false;
            // The result is true only when an inclusion pattern matches and no exclusion pattern
            // does; for example, with a value matching only an inclusion pattern it returns true,
            // and if an exclusion pattern also matches it returns false.
            var inclusionExps = AppSettingsRegExps.Where(exps => exps.Incl == ActionType.Inclusion && exps.AppliedTo == applyTo);
            // Stops at the first inclusion pattern that matches.
            foreach (var exp in inclusionExps)
            {
                if (exp.RegExp.Match(value.ToLower()).Success)
                {
                    inclusion = true;
                    break;
                }
            }
            // Exclusion patterns are tested even when no inclusion matched. The result is false in
            // that case anyway.
            var exclusionExps = AppSettingsRegExps.Where(exps => exps.Incl == ActionType.Exclusion && exps.AppliedTo == applyTo);
            foreach (var exp in exclusionExps)
            {
                if (exp.RegExp.Match(value.ToLower()).Success)
                {
                    exclusion = true;
                    break;
                }
            }
            if (inclusion && !exclusion)
            {
                isMatch = true;
            }
            return isMatch;
        }

        /// <summary>
        /// Marked obsolete with error set to true, so any call to it is a compile error. It edits
        /// the existing per-user file in place: scalar settings, all three file-filter kinds, the
        /// registered nodes and then the scanned resources.
        /// </summary>
        [Obsolete("Use SavePerUserConfig", true)]
        public static void Save()
        {
            if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
            {
                ZlpIOHelper.CreateDirectory(PerUserStorage);
            }

            var perUserConfig = Path.Combine(PerUserStorage, "snapshot.config");
            var xmlDocument = new XmlDocument();
            xmlDocument.Load(perUserConfig);
            // The SnapShotFolder element stores the base folder, not the derived SetupCapture
            // path, matching how the loaders read it.
            xmlDocument.GetElementsByTagName("SnapShotFolder")[0].InnerText = SnapShotFolderSysTracer;
            xmlDocument.GetElementsByTagName("MsiShortcutFolder")[0].InnerText = MsiShortcutFolder;
            xmlDocument.GetElementsByTagName("MaxIniFileSize")[0].InnerText = MaxIniFileSize.ToString(CultureInfo.InvariantCulture);
            xmlDocument.GetElementsByTagName("MaxRegStringVal")[0].InnerText = MaxRegStringVal.ToString(CultureInfo.InvariantCulture);
            xmlDocument.GetElementsByTagName("ScanPermissions")[0].InnerText = ScanPermissions.ToString(CultureInfo.InvariantCulture);
            // Older files without a MonitoringMsi element get one appended to the document root.
            if (xmlDocument.GetElementsByTagName("MonitoringMsi")[0] != null)
            {
                xmlDocument.GetElementsByTagName("MonitoringMsi")[0].InnerText = MonitoringMsi.ToString(CultureInfo.InvariantCulture);
            }
            else
            {
                var newMonitoringMsiElement = xmlDocument.CreateElement("MonitoringMsi");
                newMonitoringMsiElement.InnerText = MonitoringMsi.ToString(CultureInfo.InvariantCulture);
                xmlDocument.DocumentElement.AppendChild(newMonitoringMsiElement);
            }
            var regExpNode = xmlDocument.GetElementsByTagName("FilesRegExp")[0];
            // RemoveAll clears both the children and the attributes of FilesRegExp before the
            // current filters are written.
            regExpNode.RemoveAll();
            foreach (var regexp in IniFileRegExps)
            {
                var element = xmlDocument.CreateElement("file");
                element.SetAttribute("type", "ini");
                element.SetAttribute("incl", regexp.IsInclusion.ToString(CultureInfo.InvariantCulture));
                element.SetAttribute("apply", regexp.AppliedTo);
                element.SetAttribute("value", regexp.Value);
                element.SetAttribute("description", regexp.Description);
                regExpNode.AppendChild(element);
            }
            foreach (var regexp in AppendedFileRegExps)
            {
                var element = xmlDocument.CreateElement("file");
                element.SetAttribute("type", "appended");
                element.SetAttribute("incl", regexp.IsInclusion.ToString(CultureInfo.InvariantCulture));
                element.SetAttribute("apply", regexp.AppliedTo);
                element.SetAttribute("value", regexp.Value);
                element.SetAttribute("description", regexp.Description);
                regExpNode.AppendChild(element);
            }
            foreach (var regexp in BinaryFileRegExps)
            {
                var element = xmlDocument.CreateElement("file");
                element.SetAttribute("type", "binary");
                element.SetAttribute("incl", regexp.IsInclusion.ToString(CultureInfo.InvariantCulture));
                element.SetAttribute("apply", regexp.AppliedTo);
                element.SetAttribute("value", regexp.Value);
                element.SetAttribute("description", regexp.Description);
                regExpNode.AppendChild(element);
            }

            // SaveNodes must run before Save so that node sections are part of the saved document.
            // SaveScannedResourceList reloads the file from disk, so it has to come after Save.
            SaveNodes(xmlDocument);
            xmlDocument.Save(perUserConfig);
            SaveScannedResourceList(perUserConfig);
        }

        /// <summary>
        /// The whole per-user file is rebuilt from the current values, so sections not written
        /// here, such as configuration nodes, are lost from it. A missing directory is created.
        /// </summary>
        public static void SavePerUserConfig()
        {
            // Creates the storage folder so that document.Save below can write the file on first
            // run.
            if (!ZlpIOHelper.DirectoryExists(PerUserStorage))
            {
                ZlpIOHelper.CreateDirectory(PerUserStorage);
            }

            var perUserConfig = Path.Combine(PerUserStorage, "snapshot.config");
            var document = new XDocument();
            document.Add(new XElement("configuration"));

            // Root is never null after the Add above. The check only protects the Root
            // dereferences that follow.
            if (document.Root == null)
            {
                return;
            }

            //snapshot folder
            var element = new XElement("SnapShotFolder") { Value = SnapShotFolderSysTracer };
            // Stores the base folder. On load, SnapShotFolder is derived from it again.
            document.Root.Add(element);

            //monitoring msi
            element = new XElement("MonitoringMsi") { Value = MonitoringMsi.ToString(CultureInfo.InvariantCulture) };
            // XElement stores the bool as True or False. LoadPerUserConfig reads it back with
            // bool.TryParse, which ignores case.
            document.Root.Add(element);

            //ini size
            element = new XElement("MaxIniFileSize");
            element.Value = MaxIniFileSize.ToString(CultureInfo.InvariantCulture);
            document.Root.Add(element);

            //reg str size
            element = new XElement("MaxRegStringVal");
            element.Value = MaxRegStringVal.ToString(CultureInfo.InvariantCulture);
            document.Root.Add(element);

            //regExps
            element = new XElement("FilesRegExp");
            // Only ini filters are written. On reload, a present FilesRegExp element therefore
            // replaces only IniFileRegExps, and appended and binary filters come from the global
            // file.
            foreach (var regexp in IniFileRegExps)
            {
                var nextElement = new XElement("file");
                nextElement.SetAttributeValue("type", "ini");
                // A bool attribute value is written in XML form, lowercase true or false, which
                // bool.TryParse accepts when loading.
                nextElement.SetAttributeValue("incl", regexp.IsInclusion);
                nextElement.SetAttributeValue("apply", regexp.AppliedTo);
                nextElement.SetAttributeValue("value", regexp.Value);
                // SetAttributeValue with null removes the attribute, so a null description is
                // written as an empty string to keep the attribute present.
                nextElement.SetAttributeValue("description", regexp.Description ?? string.Empty);
                element.Add(nextElement);
            }
            document.Root.Add(element);

            //appsettings regexps
            element = new XElement("AppSettingsRegExp");
            // Written with the attribute names that LoadRegExpDataFromXml expects: Type, Action,
            // AppliedTo, RegExp and Description.
            foreach (var regexp in AppSettingRegExp)
            {
                var nextElement = new XElement("AppSetting");
                nextElement.SetAttributeValue("Type", "AppSetting");
                // LoadRegExpDataFromXml treats only the exact text Inclusion as an inclusion, so
                // this spelling must stay as it is.
                nextElement.SetAttributeValue("Action", regexp.IsInclusion ? "Inclusion" : "Exclusion");
                nextElement.SetAttributeValue("AppliedTo", regexp.AppliedTo);
                nextElement.SetAttributeValue("RegExp", regexp.Value);
                nextElement.SetAttributeValue("Description", regexp.Description ?? string.Empty);
                element.Add(nextElement);
            }
            document.Root.Add(element);

            //scanned items
            element = new XElement("ScannedResources");
            // Writes an asterisk when every root is selected, and otherwise the space-joined names
            // of the selected ones. For example, HKLM and HKCU without HKU\.DEFAULT give HKLM
            // HKCU. With none selected the value is empty, which the loader reads as all selected.
            if (RegistryRoots.Any(item => !item.IsSelected))
            {
                var subSelected = RegistryRoots.Where(root => root.IsSelected).Select(root => root.Name);
                element.SetAttributeValue("registry", String.Join(" ", subSelected));
            }
            else
            {
                element.SetAttributeValue("registry", "*");
            }
            // Same encoding for drives. For example, only C: selected out of C: and D: gives C:.
            if (LocalDrives.Any(item => !item.IsSelected))
            {
                var subSelected = LocalDrives.Where(drive => drive.IsSelected).Select(drive => drive.Name);
                element.SetAttributeValue("localdrives", String.Join(" ", subSelected));
            }
            else
            {
                element.SetAttributeValue("localdrives", "*");
            }
            // A missing attribute, or any value other than false in any case, loads as selected.
            element.SetAttributeValue("permissions", PermissionsSnapshot.IsSelected);
            element.SetAttributeValue("services", ServicesSnapshot.IsSelected);
            element.SetAttributeValue("devices", DevicesSnapshot.IsSelected);
            document.Root.Add(element);

            //save file
            document.Save(perUserConfig);
        }

        /// <summary>
        /// Applies only when no drive and no registry root is selected, and then selects all of
        /// both. Any partial selection, and the permissions, devices and services flags, are left
        /// unchanged.
        /// </summary>
        public static void ResetScannedResourceList()
        {
            if (LocalDrives.All(el => !el.IsSelected) && RegistryRoots.All(el => !el.IsSelected))
            {
                LocalDrives.ForEach(el => el.IsSelected = true);
                RegistryRoots.ForEach(el => el.IsSelected = true);
            }
        }

        /// <summary>
        /// Updates only the ScannedResources element of an existing file. With no argument it
        /// targets the per-user snapshot.config, and XmlDocument.Load throws if that file is not
        /// there.
        /// </summary>
        public static void SaveScannedResourceList(string setingsFilePath = null)
        {
            var document = new XmlDocument();
            document.Load(setingsFilePath ?? Path.Combine(PerUserStorage, "snapshot.config"));

            // Looks for the element under a root named configuration. If it is not found, a new
            // ScannedResources element is appended to whatever the document root is.
            var toSave = (document.SelectSingleNode("/configuration/ScannedResources") ?? document.DocumentElement.AppendChild(document.CreateElement("ScannedResources"))) as XmlElement;

            // When nothing is selected in either list, both are saved as an asterisk, so the next
            // load selects everything.
            if (RegistryRoots.All(item => !item.IsSelected) && LocalDrives.All(item => !item.IsSelected))
            {
                toSave.SetAttribute("registry", "*");
                toSave.SetAttribute("localdrives", "*");
            }
            else
            {
                // If every registry root is unselected while some drive is selected, the join
                // below gives an empty string, which loads as all roots selected.
                if (RegistryRoots.All(item => item.IsSelected))
                {
                    toSave.SetAttribute("registry", "*");
                }
                else
                {
                    var selectedKeys = RegistryRoots.Where(key => key.IsSelected).Select(key => key.Name);
                    toSave.SetAttribute("registry", String.Join(" ", selectedKeys));
                }

                if (LocalDrives.All(item => item.IsSelected))
                {
                    toSave.SetAttribute("localdrives", "*");
                }
                else
                {
                    var selectedDrives = LocalDrives.Where(drive => drive.IsSelected).Select(drive => drive.Name);
                    toSave.SetAttribute("localdrives", String.Join(" ", selectedDrives));
                }
            }
            // bool.ToString gives True or False. The loader compares against false ignoring case,
            // so both load correctly.
            toSave.SetAttribute("permissions", PermissionsSnapshot.IsSelected.ToString(CultureInfo.InvariantCulture));
            toSave.SetAttribute("services", ServicesSnapshot.IsSelected.ToString(CultureInfo.InvariantCulture));
            toSave.SetAttribute("devices", DevicesSnapshot.IsSelected.ToString(CultureInfo.InvariantCulture));            

            document.Save(setingsFilePath ?? Path.Combine(PerUserStorage, "snapshot.config"));
        }

        #region private methods

        /// <summary>
        /// Resets the roots in place to the fixed HKLM, HKCU and HKU\.DEFAULT, all selected. The
        /// list instance is kept, so existing references to RegistryRoots stay valid.
        /// </summary>
        private static void ListRegistryRoots()
        {
            if (RegistryRoots == null)
            {
                RegistryRoots = new List<ScannedItem>();
            }
            RegistryRoots.Clear();
            RegistryRoots.Add(new ScannedItem
            {
                Name = "HKLM",
                IsSelected = true,
                Type = SnapshotStepType.Registry
            });
            RegistryRoots.Add(new ScannedItem
            {
                Name = "HKCU",
                IsSelected = true,
                Type = SnapshotStepType.Registry
            });
            RegistryRoots.Add(new ScannedItem
            {
                Name = @"HKU\.DEFAULT",
                IsSelected = true,
                Type = SnapshotStepType.Registry
            });
        }

        /// <summary>
        /// Refills LocalDrives from the WMI query named WQLLocalDrives. Without that query the list
        /// is left empty. Every result with a non-null Name becomes a selected LocalDrive item.
        /// </summary>
        private static void ListLocalDrives()
        {
            if (LocalDrives == null)
            {
                LocalDrives = new List<ScannedItem>();
            }
            LocalDrives.Clear();
            // The name comparison is ordinal and exact. If several queries share the name, the
            // first one is used.
            WmiSelect wmi = WmiSelects.Where(wql => wql.Name.Equals("WQLLocalDrives", StringComparison.Ordinal)).FirstOrDefault();
            if (wmi == null)
            {
                return;
            }
            using var searcher = new ManagementObjectSearcher(wmi.Select);
            using var results = searcher.Get();
            // The Select is lazy. It does not run the query until it is enumerated.
            IEnumerable<ScannedItem> queryCollection = results.Cast<ManagementObject>().Where(ld => ld["Name"] != null).Select(ld => new ScannedItem
            {
                Name = ld["Name"].ToString(),
                Description = ld["Description"] == null ? String.Empty : ld["Description"].ToString(),
                IsSelected = true,
                Type = SnapshotStepType.LocalDrive
            });
            // AddRange enumerates the results here, while the searcher and result collection are
            // still alive. They are disposed only when the method returns.
            LocalDrives.AddRange(queryCollection);
        }

        /// <summary>
        /// Builds a fresh ProgressState and step set with everything selected, then applies the
        /// selection stored in the given document. A null document, a missing ScannedResources
        /// element or one with no attributes leaves everything selected.
        /// </summary>
        private static void LoadScannedResourceList(XDocument configXml)
        {
            // Any item references held from an earlier ProgressState no longer take part in its
            // counts.
            ProgressState = new SnapshotProgress();
            
            // Each call rebuilds the registry roots and runs the drive WMI query again.
            ListRegistryRoots();
            ListLocalDrives();
            foreach (ScannedItem item in LocalDrives)
            {
                ProgressState.ScannedItems.Add(item);
            }

            foreach (ScannedItem item in RegistryRoots)
            {
                ProgressState.ScannedItems.Add(item);
            }
            // Display names come from Messages.GetText under fixed keys.
            PermissionsSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Permissions,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_PERMISSIONS"),
                IsSelected = true
            };
            DevicesSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Devices,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_DEVICES"),
                IsSelected = true
            };
            ServicesSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Services,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_SERVICES"),
                IsSelected = true
            };
            // Zipping and Deleting steps are not in the scanning set of SnapshotProgress. They
            // count toward TotalSnapshotNum, however.
            ZippingProcess = new ScannedItem
            {
                Type = SnapshotStepType.Zipping,
                IsSelected = true,
                State = ScanState.None,
                Name = "Saving snapshot"
            };
            DeletingTrashProcess = new ScannedItem
            {
                Type = SnapshotStepType.Deleting,
                IsSelected = true,
                State = ScanState.None,
                Name = "Deleting temporary files"
            };
            ProgressState.ScannedItems.Add(PermissionsSnapshot);
            ProgressState.ScannedItems.Add(DevicesSnapshot);
            ProgressState.ScannedItems.Add(ServicesSnapshot);
            ProgressState.ScannedItems.Add(ZippingProcess);
            ProgressState.ScannedItems.Add(DeletingTrashProcess);

            MsiGenComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Services and Devices"
            };
            PermissionsComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Permissions"
            };
            FileRegistryComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Files/Registry"
            };
            FilteringProcess = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Filtering"
            };
            ProgressState.ScannedItems.Add(MsiGenComparing);
            ProgressState.ScannedItems.Add(PermissionsComparing);
            ProgressState.ScannedItems.Add(FileRegistryComparing);
            ProgressState.ScannedItems.Add(FilteringProcess);

            if (configXml == null || configXml.Root == null)
            {
                return;
            }
            var resourcesElement = configXml.Root.Element("ScannedResources");
            if (resourcesElement == null || !resourcesElement.HasAttributes)
            {
                return;
            }
            //load registry strings
            var attr = resourcesElement.Attribute("registry");
            // A missing or empty value, or an asterisk after trimming, keeps all roots selected.
            // Otherwise the value is split on spaces and tabs, and a root stays selected only when
            // its exact, case-sensitive name appears. For example, HKLM with a tab and HKCU
            // selects those two and deselects HKU\.DEFAULT.
            if (attr != null && !String.IsNullOrEmpty(attr.Value) && attr.Value.Trim() != "*")
            {
                var regSelection = attr.Value.Split(new[] {' ', '\t'});
                foreach (var key in RegistryRoots)
                {
                    key.IsSelected = regSelection.Contains(key.Name);
                }
            }
            //load drives strings
            attr = resourcesElement.Attribute("localdrives");
            // Drives follow the same rule. For example, C: selects only the drive named C:. Empty
            // fragments from repeated separators match no drive.
            if (attr != null && !String.IsNullOrEmpty(attr.Value) && attr.Value.Trim() != "*")
            {
                var regSelection = attr.Value.Split(new[] {' ', '\t'});
                foreach (var drive in LocalDrives)
                {
                    drive.IsSelected = regSelection.Contains(drive.Name);
                }
            }
            attr = resourcesElement.Attribute("permissions");
            // Selected unless the attribute reads false, ignoring case. For example, False
            // deselects the step, while no or 0 leaves it selected.
            PermissionsSnapshot.IsSelected = attr == null || String.IsNullOrEmpty(attr.Value) || !attr.Value.Equals("false", StringComparison.OrdinalIgnoreCase);

            attr = resourcesElement.Attribute("devices");
            DevicesSnapshot.IsSelected = attr == null || String.IsNullOrEmpty(attr.Value) || !attr.Value.Equals("false", StringComparison.OrdinalIgnoreCase);

            attr = resourcesElement.Attribute("services");
            ServicesSnapshot.IsSelected = attr == null || String.IsNullOrEmpty(attr.Value) || !attr.Value.Equals("false", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Marked obsolete with error set to true. It upper-cases the stored lists with the
        /// invariant culture and splits them on single spaces before matching names. It adds no
        /// zipping or deleting steps.
        /// </summary>
        [Obsolete("Use variant with XML path", true)]
        private static void LoadScannedResourceList(string setingsFilePath)
        {
            ProgressState = new SnapshotProgress();
            
            ListRegistryRoots();
            ListLocalDrives();

            var autoSaveDocument = new XmlDocument();
            autoSaveDocument.Load(setingsFilePath);
            var selectedItems = autoSaveDocument.SelectSingleNode("/configuration/ScannedResources");
            var selectedElements = selectedItems as XmlElement;
            //load registry strings
            if (selectedItems == null || selectedElements.GetAttribute("registry") == "*")
            {
                foreach (var key in RegistryRoots)
                {
                    key.IsSelected = true;
                }
            }
            else
            {
                var regSelection = selectedElements.GetAttribute("registry").ToUpper(CultureInfo.InvariantCulture).Split(new[] {' '});
                foreach (var key in RegistryRoots)
                {
                    key.IsSelected = regSelection.Contains(key.Name);
                }
            }
            //load drives strings
            if (selectedItems == null || selectedElements.GetAttribute("localdrives") == "*")
            {
                foreach (var drive in LocalDrives)
                {
                    drive.IsSelected = true;
                }
            }
            else
            {
                var regSelection = selectedElements.GetAttribute("localdrives").ToUpper(CultureInfo.InvariantCulture).Split(new[] {' '});
                foreach (var drive in LocalDrives)
                {
                    drive.IsSelected = regSelection.Contains(drive.Name);
                }
            }
            //make scanning elements for present in control:
            foreach (var item in LocalDrives)
            {
                ProgressState.ScannedItems.Add(item);
            }
            foreach (var item in RegistryRoots)
            {
                ProgressState.ScannedItems.Add(item);
            }
            PermissionsSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Permissions,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_PERMISSIONS")
            };
            DevicesSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Devices,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_DEVICES")
            };
            ServicesSnapshot = new ScannedItem
            {
                Type = SnapshotStepType.Services,
                State = ScanState.None,
                Name = Messages.GetText("SCANNEDITEM_SERVICES")
            };
            ProgressState.ScannedItems.Add(PermissionsSnapshot);
            ProgressState.ScannedItems.Add(DevicesSnapshot);
            ProgressState.ScannedItems.Add(ServicesSnapshot);
            // XmlElement.GetAttribute returns an empty string for a missing attribute, so a
            // missing flag leaves the step selected.
            PermissionsSnapshot.IsSelected = selectedItems == null || selectedElements.GetAttribute("permissions").ToLowerInvariant() != "false";
            DevicesSnapshot.IsSelected = selectedItems == null || selectedElements.GetAttribute("devices").ToLowerInvariant() != "false";
            ServicesSnapshot.IsSelected = selectedItems == null || selectedElements.GetAttribute("services").ToLowerInvariant() != "false";

            MsiGenComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Servisec and Devices"
            };
            PermissionsComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Permissions"
            };
            FileRegistryComparing = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Files/Registry"
            };
            FilteringProcess = new ScannedItem
            {
                Type = SnapshotStepType.Comparing,
                IsSelected = true,
                State = ScanState.None,
                Name = "Filtering"
            };
            ProgressState.ScannedItems.Add(MsiGenComparing);
            ProgressState.ScannedItems.Add(PermissionsComparing);
            ProgressState.ScannedItems.Add(FileRegistryComparing);
            ProgressState.ScannedItems.Add(FilteringProcess);
        }

        /// <summary>
        /// Returns the child of the global config root named by node.NodeName, or null when there
        /// is no global config or no such child. Each call with a loaded config also registers the
        /// node, so SaveNodes later creates and fills its section even if it was absent.
        /// </summary>
        public static XElement GetConfigurationNode(IConfigurationNode node)
        {
            if (_configRoot == null)
            {
                return null;
            }
            _configurationNodes.AddLast(node);
            return _configRoot.Element(node.NodeName);
        }

        /// <summary>
        /// Uses the filter list named by type: ini, appended or binary. Any other type returns
        /// false. The result is true only when an inclusion pattern matches and no exclusion
        /// pattern does. Each pattern is built on every call, so an invalid pattern throws
        /// ArgumentException here.
        /// </summary>
        public static bool CheckFileRegExp(string type, string fileName, string fileExt)
        {
            var isMatch = false;
            var inclusion = false;
            var exclusion = false;
            // The type switch is an exact, case-sensitive match, so Ini falls through to the false
            // result.
            switch (type)
            {
                case "ini":
                    if (IniFileRegExps == null)
                    {
                        break;
                    }
                    // Entries whose AppliedTo is exactly FileName are matched against fileName,
                    // and every other entry is matched against fileExt. IgnorePatternWhitespace
                    // drops unescaped spaces and treats # as a comment, so a pattern a b matches
                    // ab. Any stops at the first hit.
                    if (IniFileRegExps
                            .Where(exps => exps.IsInclusion && !exps.AppliedTo.StartsWith("Content"))
                            .Select(file => new
                            {
                                file,
                                regexp = new Regex(file.Value, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace)
                            })
                            .Select(e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                    {
                        inclusion = true;
                    }
                    if (IniFileRegExps
                            .Where(exps => !exps.IsInclusion && !exps.AppliedTo.StartsWith("Content"))
                            .Select(file => new
                            {
                                file,
                                regexp = new Regex(file.Value, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace)
                            })
                            .Select(e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                    {
                        exclusion = true;
                    }
                    // True when an inclusion pattern matched and no exclusion pattern did. For
                    // example, a name matching both kinds gives false.
                    if (inclusion & !exclusion)
                    {
                        isMatch = true;
                    }
                    break;

                case "appended":
                    // Unlike the ini case, there is no null check here, and a null list makes
                    // Where throw ArgumentNullException. Content-prefixed entries are not skipped
                    // for this type.
                    if (AppendedFileRegExps
                            .Where(exps => exps.IsInclusion)
                            .Select(file => new
                            {
                                file,
                                regexp = new Regex(file.Value, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace)
                            })
                            .Select(e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                    {
                        inclusion = true;
                    }
                    if (AppendedFileRegExps
                            .Where(exps => !exps.IsInclusion)
                            .Select(file => new
                            {
                                file,
                                regexp = new Regex(file.Value, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace)
                            })
                            .Select(e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                    {
                        exclusion = true;
                    }
                    if (inclusion & !exclusion)
                    {
                        isMatch = true;
                    }
                    break;

                case "binary":
                    // Binary filters use the same FileName-or-extension choice and the same null
                    // behaviour as appended filters.
                    if (BinaryFileRegExps
                            .Where(exps => exps.IsInclusion)
                            .Select(file => new
                            {
                                file,
                                regexp = new Regex(file.Value, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace)
                            })
                            .Select(e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                    {
                        inclusion = true;
                    }
                    if (BinaryFileRegExps
                            .Where(exps => !exps.IsInclusion)
                            .Select(file => new
                            {
                                file,
                                regexp = new Regex(file.Value, RegexOptions.IgnoreCase | RegexOptions.IgnorePatternWhitespace)
                            })
                            .Select(e => e.regexp.Match((e.file.AppliedTo.CompareTo("FileName") == 0 ? fileName : fileExt).ToLower()).Success)
                            .Any(reg => reg))
                    {
                        exclusion = true;
                    }
                    if (inclusion & !exclusion)
                    {
                        isMatch = true;
                    }
                    break;
            }

            return isMatch;
        }

        /// <summary>
        /// Overlays the per-user file on the global settings and finishes by building
        /// ProgressState. A malformed file makes XDocument.Load throw.
        /// </summary>
        private static void LoadPerUserConfig(string path)
        {
            // On first run, with no per-user file, the default selection (everything selected) is
            // built and written out at once, creating the per-user storage directory.
            if (!ZlpIOHelper.FileExists(path))
            {
                // The cast selects the XDocument overload, because a bare null would be ambiguous
                // with the obsolete string overload.
                LoadScannedResourceList((XDocument)null);
                SavePerUserConfig();
                return;
            }

            var perUserConfig = XDocument.Load(path);
            if (perUserConfig.Root == null)
            {
                return;
            }

            // The folder is reset to the default before reading. A per-user file without a
            // SnapShotFolder value therefore overrides a folder set in the global file.
            // Directories are created only in LoadConfiguration.
            SnapShotFolderSysTracer = PerUserPackage + "\\Snapshots";
            var secondLevelNode = perUserConfig.Root.Element("SnapShotFolder");
            if (secondLevelNode != null && !String.IsNullOrEmpty(secondLevelNode.Value))
            {
                SnapShotFolderSysTracer = secondLevelNode.Value;
            }
            SnapShotFolder = SnapShotFolderSysTracer + "\\" + SetupCaptureFolderName;

            secondLevelNode = perUserConfig.Root.Element("MonitoringMsi");
            bool tmpVal;
            // An unparsable value keeps the value taken from the global file.
            if (secondLevelNode != null && !String.IsNullOrEmpty(secondLevelNode.Value) && bool.TryParse(secondLevelNode.Value, out tmpVal))
            {
                MonitoringMsi = tmpVal;
            }

            var maxIniFileSizeNode = perUserConfig.Root.Element("MaxIniFileSize");
            uint result;
            // NumberStyles.Integer allows surrounding whitespace and a sign, so 4096 with
            // surrounding spaces parses to 4096, while -1 fails and keeps the global value.
            if (maxIniFileSizeNode != null && !String.IsNullOrEmpty(maxIniFileSizeNode.Value) && UInt32.TryParse(maxIniFileSizeNode.Value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out result))
            {
                MaxIniFileSize = result;
            }

            var maxRegStringValNode = perUserConfig.Root.Element("MaxRegStringVal");
            if (maxRegStringValNode != null && !String.IsNullOrEmpty(maxRegStringValNode.Value) && UInt32.TryParse(maxRegStringValNode.Value, NumberStyles.Integer, NumberFormatInfo.InvariantInfo, out result))
            {
                MaxRegStringVal = result;
            }

            // When the element is present, IniFileRegExps is emptied and refilled from ini entries
            // only, even if none are valid.
            var fileNode = perUserConfig.Root.Element("FilesRegExp");
            if (fileNode != null)
            {
                if (IniFileRegExps == null)
                {
                    IniFileRegExps = new List<RegExpData>();
                }
                IniFileRegExps.Clear();
                foreach (var node in fileNode.Elements("file")
                    .Select(node => new
                    {
                        node,
                        attr = node.Attribute("type")
                    })
                    .Where(e => e.attr != null && e.attr.Value == "ini")
                    .Select(e => e.node))
                {
                    bool incl;
                    var attr = node.Attribute("incl");
                    // An entry is kept only with a parsable incl and non-empty apply and value.
                    // The description is optional and defaults to an empty string. Other entries
                    // are skipped silently.
                    if (attr != null && !String.IsNullOrEmpty(attr.Value) && bool.TryParse(attr.Value, out incl))
                    {
                        attr = node.Attribute("apply");
                        if (attr != null && !String.IsNullOrEmpty(attr.Value))
                        {
                            var apply = attr.Value;
                            attr = node.Attribute("value");
                            if (attr != null && !String.IsNullOrEmpty(attr.Value))
                            {
                                var value = attr.Value;
                                attr = node.Attribute("description");
                                var description = String.Empty;
                                if (attr != null)
                                {
                                    description = attr.Value;
                                }
                                var item = new RegExpData(incl, apply, value, description);
                                IniFileRegExps.Add(item);
                            }
                        }
                    }
                }
            }
            var appSettingsNode = perUserConfig.Root.Element("AppSettingsRegExp");
            // An absent or childless AppSettingsRegExp element keeps the global patterns.
            // Otherwise the per-user ones replace them and are recompiled.
            if (appSettingsNode != null && appSettingsNode.HasElements)
            {
                if (AppSettingRegExp == null)
                {
                    AppSettingRegExp = new List<RegExpData>();
                }
                AppSettingRegExp.Clear();
                foreach (var node in appSettingsNode.Elements("AppSetting"))
                {
                    var regExpData = LoadRegExpDataFromXml(node);
                    if (regExpData != null)
                    {
                        AppSettingRegExp.Add(regExpData);
                    }
                }
                ReloadAppSettingsRegExps();
            }

            // Runs last, so the step selection reflects this file.
            LoadScannedResourceList(perUserConfig);
        }

        /// <summary>
        /// Lets every registered node write its section. The NodeName is used as a relative XPath
        /// to find an existing child of the root, and a new element is appended if none is found.
        /// Nodes registered twice are written twice.
        /// </summary>
        private static void SaveNodes(XmlDocument document)
        {
            var root = document.DocumentElement;
            foreach (var node in _configurationNodes)
            {
                var targetNode = root.SelectSingleNode(node.NodeName) as XmlElement;
                if (targetNode == null)
                {
                    targetNode = document.CreateElement(node.NodeName);
                    root.AppendChild(targetNode);
                }
                node.SaveConfiguration(targetNode);
            }
        }

        /// <summary>
        /// Reads the global file. When the file is absent or has no root, it returns before any
        /// list, WmiSelects, ProgressState or per-user setting is set.
        /// </summary>
        private static void LoadConfiguration()
        {
            // Registrations belong to the previous config root, so they are dropped before a new
            // one may be loaded.
            _configurationNodes.Clear();
            var filename = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "snapshot.config");
            var userFilename = Path.Combine(PerUserStorage, "snapshot.config");
            if (!ZlpIOHelper.FileExists(filename))
            {
                return;
            }

            var doc = XDocument.Load(filename);
            if (doc.Root == null)
            {
                return;
            }
            _configRoot = doc.Root;
            SnapShotFolderSysTracer = PerUserPackage + "\\Snapshots";
            var node = doc.Root.Element("SnapShotFolder");
            if (node != null && !String.IsNullOrEmpty(node.Value))
            {
                SnapShotFolderSysTracer = node.Value;
            }
            // Creates the snapshot base folder and its SetupCapture subfolder at load time.
            ZlpIOHelper.CreateDirectory(SnapShotFolderSysTracer);

            SnapShotFolder = SnapShotFolderSysTracer + "\\" + SetupCaptureFolderName;
            ZlpIOHelper.CreateDirectory(SnapShotFolder);

            var msiShortcutFolderNode = doc.Root.Element("MsiShortcutFolder");
            MsiShortcutFolder = PathUtils.NormilizePath(msiShortcutFolderNode != null ? msiShortcutFolderNode.Value : String.Empty, @"AdditionalTools\msiShortcut", AppDomain.CurrentDomain.BaseDirectory);

            var maxIniFileSizeNode = doc.Root.Element("MaxIniFileSize");
            uint tmpVal;
            // A missing element, or text that does not parse as uint under the current culture
            // (for example, -5), gives the default.
            MaxIniFileSize = maxIniFileSizeNode != null && uint.TryParse(maxIniFileSizeNode.Value, out tmpVal) ? tmpVal : DefaultMaxIniFileSize;

            var maxRegStringValNode = doc.Root.Element("MaxRegStringVal");
            MaxRegStringVal = maxRegStringValNode != null && uint.TryParse(maxRegStringValNode.Value, out tmpVal) ? tmpVal : DefaultMaxRegStringVal;

            // Lists are recreated, so a reload drops earlier filter entries instead of appending
            // to them.
            IniFileRegExps = new List<RegExpData>();
            AppendedFileRegExps = new List<RegExpData>();
            AppSettingRegExp = new List<RegExpData>();
            BinaryFileRegExps = new List<RegExpData>();

            var nodePermissions = doc.Root.Element("ScanPermissions");
            ScanPermissions = nodePermissions != null && nodePermissions.Value.ToLower() == "true";

            var nodeMonitoringMsi = doc.Root.Element("MonitoringMsi");
            // The per-user file can still override this value in LoadPerUserConfig.
            MonitoringMsi = nodeMonitoringMsi != null && nodeMonitoringMsi.Value.Equals("true", StringComparison.CurrentCultureIgnoreCase);

            var fileNode = doc.Root.Element("FilesRegExp");
            if (fileNode != null && fileNode.HasElements)
            {
                foreach (var element in fileNode.Elements("file"))
                {
                    var type = element.Attribute("type");
                    if (type != null && !String.IsNullOrEmpty(type.Value))
                    {
                        var attrForIncl = element.Attribute("incl");
                        var attrApply = element.Attribute("apply");
                        var attrValue = element.Attribute("value");
                        var attrDescription = element.Attribute("description");
                        // A missing or empty incl means exclusion. Any other text must be true or
                        // false in any case, or bool.Parse throws FormatException and loading
                        // fails.
                        var incl = (attrForIncl != null && !String.IsNullOrEmpty(attrForIncl.Value)) ? bool.Parse(attrForIncl.Value) : false;
                        var apply = (attrApply != null && !String.IsNullOrEmpty(attrApply.Value)) ? attrApply.Value : String.Empty;
                        var value = (attrValue != null && !String.IsNullOrEmpty(attrValue.Value)) ? attrValue.Value : String.Empty;
                        var description = (attrDescription != null && !String.IsNullOrEmpty(attrDescription.Value)) ? attrDescription.Value : String.Empty;

                        // Entries whose type is not ini, appended or binary are ignored.
                        if (type.Value.CompareTo("ini") == 0)
                        {
                            IniFileRegExps.Add(new RegExpData(incl, apply, value, description));
                        }
                        else if (type.Value.CompareTo("appended") == 0)
                        {
                            AppendedFileRegExps.Add(new RegExpData(incl, apply, value, description));
                        }
                        else if (type.Value.CompareTo("binary") == 0)
                        {
                            BinaryFileRegExps.Add(new RegExpData(incl, apply, value, description));
                        }
                    }
                }
            }

            WmiSelects = new List<WmiSelect>();

            var wqlNode = doc.Root.Element("WQLs");
            // Everything after this point runs only when WQLs has at least one child element. That
            // includes app-setting patterns, code pages, printer keys, the per-user overlay and
            // the permission groups.
            if (wqlNode == null)
            {
                return;
            }
            if (!wqlNode.HasElements)
            {
                return;
            }
            // A wql element needs non-empty name and select attributes. Other elements are
            // skipped.
            foreach (var wql in wqlNode.Elements("wql").Where(w =>
                                                              {
                                                                  var attrName = w.Attribute("name");
                                                                  var attrSelect = w.Attribute("select");
                                                                  return attrName != null &&
                                                                      attrSelect != null &&
                                                                      !String.IsNullOrEmpty(attrName.Value) &&
                                                                      !String.IsNullOrEmpty(attrSelect.Value);
                                                              }))
            {
                WmiSelects.Add(new WmiSelect(wql.Attribute("name").Value, wql.Attribute("select").Value));
            }

            var appSettingsRegExpNode = doc.Root.Element("AppSettingsRegExp");
            if (appSettingsRegExpNode != null && appSettingsRegExpNode.HasElements)
            {
                foreach (var appSettingNode in appSettingsRegExpNode.Elements("AppSetting"))
                {
                    var regExpData = LoadRegExpDataFromXml(appSettingNode);
                    if (regExpData != null)
                    {
                        AppSettingRegExp.Add(regExpData);
                    }
                }
            }
            // AppSettingsRegExps is rebuilt here from the global patterns; LoadPerUserConfig
            // rebuilds it again when the per-user file replaces AppSettingRegExp.
            ReloadAppSettingsRegExps();

            CodePageList = new Dictionary<int, string>();
            var codePageListNode = doc.Root.Element("CodePageList");
            if (codePageListNode != null && codePageListNode.HasElements)
            {
                foreach (var element in codePageListNode.Elements("CodePage"))
                {
                    var attrCodePageInt = element.Attribute("Id");
                    int codePage;
                    if (attrCodePageInt != null && !String.IsNullOrEmpty(attrCodePageInt.Value) && Int32.TryParse(attrCodePageInt.Value, out codePage))
                    {
                        var attrCodePageStr = element.Attribute("Description");
                        // A CodePage needs a parsable Id and a Description attribute, which may be
                        // empty.
                        if (attrCodePageStr != null)
                        {
                            CodePageList.Add(codePage, attrCodePageStr.Value);
                        }
                    }
                }
            }

            PrinterKeysForExclude = new List<string>();
            var printersNode = doc.Root.Element("Printers");
            if (printersNode != null)
            {
                var keysForExcludeNode = printersNode.Element("KeysForExclude");
                if (keysForExcludeNode != null && keysForExcludeNode.HasElements)
                {
                    foreach (var valueNode in keysForExcludeNode.Elements("Key")
                        .Select(key => key.Attribute("value"))
                        .Where(value => value != null && !String.IsNullOrEmpty(value.Value)))
                    {
                        PrinterKeysForExclude.Add(valueNode.Value);
                    }
                }
            }
            // These defaults apply whenever the configuration yields no usable Key value.
            if (PrinterKeysForExclude.Count == 0)
            {
                PrinterKeysForExclude.Add(@"HKEY_LOCAL_MACHINE\SYSTEM\CurrentControlSet\Control\Print\Printers\");
                PrinterKeysForExclude.Add(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows NT\CurrentVersion\Print\Printers\");
                PrinterKeysForExclude.Add(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows NT\CurrentVersion\Print\Printers\");
            }

            // Must come after WmiSelects is filled, because ListLocalDrives needs the
            // WQLLocalDrives query. It must also come after the global filters, so that per-user
            // ones replace them.
            LoadPerUserConfig(userFilename);

            // Permission groups come only from the global file. They are read after the per-user
            // overlay.
            AvoidedPermissionGroups.Clear();
            var permissions = doc.Root.Element("Permissions");
            if (permissions != null)
            {
                var groups = permissions.Element("AvoidedGroups");
                if (groups != null)
                {
                    foreach (var attrGroup in groups.Elements("group")
                        .Select(group => group.Attribute("SID"))
                        .Where(attrGroup => attrGroup != null && !String.IsNullOrEmpty(attrGroup.Value)))
                    {
                        AvoidedPermissionGroups.Add(attrGroup.Value);
                    }
                }
            }
        }

        /// <summary>
        /// Returns null only when the Type attribute is missing or empty. Its text is otherwise not
        /// checked. Only the exact, case-sensitive Action Inclusion gives an inclusion, so
        /// inclusion or a missing Action gives an exclusion. A missing RegExp becomes an empty
        /// pattern, which matches every value once compiled.
        /// </summary>
        private static RegExpData LoadRegExpDataFromXml(XElement element)
        {
            var typeAttr = element.Attribute("Type");
            if (typeAttr == null || String.IsNullOrEmpty(typeAttr.Value))
            {
                return null;
            }
            var actionAttr = element.Attribute("Action");
            var appliedToAttr = element.Attribute("AppliedTo");
            var regExpAttr = element.Attribute("RegExp");
            var descriptionAttr = element.Attribute("Description");
            var incl = false;
            if (actionAttr != null && !String.IsNullOrEmpty(actionAttr.Value))
            {
                incl = actionAttr.Value.Equals("Inclusion");
            }
            var applied = appliedToAttr != null && !String.IsNullOrEmpty(appliedToAttr.Value) ? appliedToAttr.Value : String.Empty;
            var regExpValue = regExpAttr != null && !String.IsNullOrEmpty(regExpAttr.Value) ? regExpAttr.Value : String.Empty;
            var description = descriptionAttr != null && !String.IsNullOrEmpty(descriptionAttr.Value) ? descriptionAttr.Value : String.Empty;
            return new RegExpData(incl, applied, regExpValue, description);
        }

        #endregion

        #region nested classes

        /// <summary>
        /// Holds the ordered step items and derives progress counts from their selection and state.
        /// Every property is recomputed on each read.
        /// </summary>
        public class SnapshotProgress
        {
            /// <summary>
            /// Step types that must finish before IsScanFinished is true. Zipping, deleting and
            /// comparing steps are outside this set.
            /// </summary>
            private static readonly HashSet<SnapshotStepType> scanningStepTypes = new HashSet<SnapshotStepType>
            {
                SnapshotStepType.LocalDrive, 
                SnapshotStepType.Registry,
                SnapshotStepType.Permissions,
                SnapshotStepType.Services,
                SnapshotStepType.Devices
            };

            public SnapshotProgress()
            {
                ScannedItems = new List<ScannedItem>();
            }

            /// <summary>
            /// Unselected items and non-scanning types are ignored. For example, with devices
            /// deselected, the scan finishes once every selected drive, root, permissions and
            /// services item is Complete. An Error state keeps it false.
            /// </summary>
            public bool IsScanFinished
            {
                get
                {
                    return ScannedItems.All(item =>
                    !item.IsSelected ||
                    !scanningStepTypes.Contains(item.Type) ||
                    item.State == ScanState.Complete);
                }
            }

            /// <summary>
            /// True when every selected non-comparing item is Complete, including zipping and
            /// deleting. For example, two drives, three roots, devices, services, zipping and
            /// deleting give a total of 9 to reach. An empty list reads as finished.
            /// </summary>
            public bool IsSnapshotFinished
            {
                get { return TotalSnapshotNum == FinishedNum; }
            }

            public List<ScannedItem> ScannedItems { get; private set; }

            public int TotalSnapshotNum
            {
                get { return ScannedItems.Count(item => item.IsSelected && item.Type != SnapshotStepType.Comparing); }
            }

            public int FinishedNum
            {
                get { return ScannedItems.Count(item => item.IsSelected && item.State == ScanState.Complete && item.Type != SnapshotStepType.Comparing); }
            }

            /// <summary>
            /// Counts selected comparing steps, normally four, since those are always created
            /// selected.
            /// </summary>
            public int TotalCompareNum
            {
                get { return ScannedItems.Count(item => item.IsSelected && (item.Type == SnapshotStepType.Comparing)); }
            }

            public int FinishedCompareNum
            {
                get { return ScannedItems.Count(item => item.IsSelected && (item.State == ScanState.Complete) && (item.Type == SnapshotStepType.Comparing)); }
            }

            /// <summary>
            /// Lazy query, so it reflects item states at the moment it is enumerated.
            /// </summary>
            public IEnumerable<ScannedItem> ScanningItems
            {
                get { return ScannedItems.Where(item => item.State == ScanState.Scanning); }
            }

            /// <summary>
            /// Returns every item to None but keeps the selection. Only items whose state actually
            /// changes raise PropertyChanged.
            /// </summary>
            public void Reset()
            {
                foreach (var item in ScannedItems)
                {
                    item.State = ScanState.None;
                }
            }
        }

        /// <summary>
        /// One selectable scan, save or compare step. It raises PropertyChanged for IsSelected and
        /// State so that listeners such as data bindings see progress. A new item has Type Unknown
        /// and State None.
        /// </summary>
        public class ScannedItem : INotifyPropertyChanged
        {
            private ScanState state;
            private bool isSelected;

            #region properties

            public string Name { get; set; }

            public string Description { get; set; }

            /// <summary>
            /// Only local drives append their description. For example, Name C: with Description
            /// Data gives C: (Data), and an empty description gives C:.
            /// </summary>
            public string DisplayName
            {
                get
                {
                    switch (Type)
                    {
                        case SnapshotStepType.Unknown:
                            return Name;

                        case SnapshotStepType.LocalDrive:
                            return Name + (String.IsNullOrEmpty(Description) ? String.Empty : " (" + Description + ")");

                        case SnapshotStepType.Registry:
                            return Name;

                        default:
                            return Name;
                    }
                }
            }

            /// <summary>
            /// Setting the same value raises no event.
            /// </summary>
            public bool IsSelected
            {
                get { return isSelected; }
                set
                {
                    if (value != isSelected)
                    {
                        isSelected = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("IsSelected"));
                    }
                }
            }

            public ScanState State
            {
                get { return state; }
                set
                {
                    if (value != state)
                    {
                        state = value;
                        OnPropertyChanged(new PropertyChangedEventArgs("State"));
                    }
                }
            }

            public string SnapshotPath { get; set; }

            public SnapshotStepType Type { get; set; }

            #endregion

            #region INotifyPropertyChanged

            public event PropertyChangedEventHandler PropertyChanged;

            /// <summary>
            /// Raises the event with this item as sender. With no subscribers nothing happens.
            /// </summary>
            public void OnPropertyChanged(PropertyChangedEventArgs e)
            {
                if (PropertyChanged != null)
                {
                    PropertyChanged(this, e);
                }
            }

            #endregion
        }

        /// <summary>
        /// Immutable filter entry as read from XML. Value is the pattern text, which is compiled
        /// only when it is used.
        /// </summary>
        public class RegExpData
        {
            public RegExpData(bool isIncl, string apply, string value, string description)
            {
                IsInclusion = isIncl;
                AppliedTo = apply;
                Value = value;
                Description = description;
            }

            public bool IsInclusion { get; private set; }

            public string AppliedTo { get; private set; }

            public string Value { get; private set; }

            public string Description { get; private set; }
        }

        /// <summary>
        /// Named WQL statement. Select holds the query text passed to ManagementObjectSearcher.
        /// </summary>
        public class WmiSelect
        {
            public WmiSelect(string name, string select)
            {
                Name = name;
                Select = select;
            }

            public string Name { get; private set; }

            public string Select { get; private set; }
        }

        /// <summary>
        /// Byte-backed step kinds. Unknown is zero, the default for a new ScannedItem.
        /// </summary>
        public enum SnapshotStepType : byte
        {
            Unknown = 0x00,
            LocalDrive,
            Registry,
            Permissions,
            Services,
            Devices,
            Comparing,
            Zipping,
            Deleting
        };

        /// <summary>
        /// None is the default. Only Complete counts toward the finished totals.
        /// </summary>
        public enum ScanState
        {
            None,
            Scanning,
            Complete,
            Error
        }

        /// <summary>
        /// Compiles the pattern once as case-insensitive, culture-invariant and compiled. An
        /// invalid or null pattern raises an ArgumentException, including ArgumentNullException,
        /// which is caught and leaves RegExp null. Group falls back to Description when no group is
        /// given.
        /// </summary>
        public class AppSettingsRegExp
        {
            public AppSettingsRegExp(RegExpType type, ActionType incl, AppliedToTypeForAppSetting appliedTo, string regExp, string group = null, string description = null)
            {
                Type = type;
                Incl = incl;
                AppliedTo = appliedTo;
                try
                {
                    RegExp = new Regex(regExp, RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);
                }
                catch (ArgumentException)
                {
                }                
                Group = group;
                Description = description;
                if (String.IsNullOrEmpty(Group))
                {
                    Group = Description;
                }
            }

            public string Group { get; private set; }

            /// <summary>
            /// Marked obsolete without error, so reading it only produces a compiler warning. Group
            /// holds the same text when no group was passed.
            /// </summary>
            [Obsolete("Should be used Group - not Description")]
            public string Description { get; private set; }

            public RegExpType Type { get; private set; }

            public ActionType Incl { get; private set; }

            public AppliedToTypeForAppSetting AppliedTo { get; private set; }

            public Regex RegExp { get; private set; }
        }

        #endregion
    }
}
