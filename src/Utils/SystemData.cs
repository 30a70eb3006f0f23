/*
 * Caches machine facts in static fields, each loaded on first read. The OS version and
 * architecture come from WMI selects named in SnapshotConfiguration.WmiSelects. The MSI template
 * is read from Templates\msi_template.xml under the application base directory. Program property
 * paths come from that template or fall back to the Uninstall registry keys. SystemType and
 * OsVersion share one load, which runs while _systemType is null. ProgramPropertyPath depends on
 * both MsiTemplate and SystemType, so its first read can load the template and run the WMI
 * queries.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Management;
using System.Xml;
using System.Xml.Linq;

using BusinessLayer.Common.Configurations;

using PACE.Common.Logging;

using ZetaLongPaths;

namespace BusinessLayer.Common.Utils
{
    public static class SystemData
    {
        private static string _systemType;
        private static long _osVersion;
        private static XContainer _msiTemplate;
        private static List<string> _programPropertyPath;

        public static string SystemType
        {
            get
            {
                if (_systemType == null)
                {
                    SetSystemData();
                }

                return _systemType;
            }

            private set
            {
                _systemType = value;
            }
        }

        public static long OsVersion
        {
            get
            {
                // _systemType serves as the loaded flag for both properties, so reading OsVersion
                // first also fills SystemType.
                if (_systemType == null)
                {
                    SetSystemData();
                }

                return _osVersion;
            }

            private set
            {
                _osVersion = value;
            }
        }

        public static XContainer MsiTemplate
        {
            get
            {
                if (_msiTemplate == null)
                {
                    SetMsiTemplate();
                }

                return _msiTemplate;
            }

            set
            {
                _msiTemplate = value;
            }
        }

        public static List<string> ProgramPropertyPath
        {
            get
            {
                if (_programPropertyPath == null)
                {
                    SetProgramPropertyPath();
                }

                return _programPropertyPath;
            }

            set
            {
                _programPropertyPath = value;
            }
        }

        public static void SetProgramPropertyPath()
        {
            _programPropertyPath = new List<string>();

            // Reading MsiTemplate here may load the template file. If there is no file, it stays
            // null and the defaults below apply.
            if (MsiTemplate != null)
            {
                // Takes the path attribute of every program_property element at any depth,
                // skipping elements that lack one.
                var programPropertyPaths = from path in MsiTemplate.Descendants("program_property")
                                           let propertyPath = path.Attribute("path")
                    where propertyPath != null 
                                           select propertyPath;

                foreach (var propertyPath in programPropertyPaths)
                {
                    _programPropertyPath.Add(propertyPath.Value.ToLower());
                }

            }

            // With no template paths, x64 lists the Wow6432Node Uninstall key first and then the
            // native one, while other systems get only the native key. All paths are stored in
            // lower case.
            if (_programPropertyPath.Count == 0)
            {
                if (SystemType.Equals("x64"))
                {
                    _programPropertyPath.Add(@"HKEY_LOCAL_MACHINE\SOFTWARE\Wow6432Node\Microsoft\Windows\CurrentVersion\Uninstall".ToLower());
                }

                _programPropertyPath.Add(@"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall".ToLower());
            }
        }

        public static void SetMsiTemplate()
        {
            if (_msiTemplate != null)
            {
                // Detaches the previous root from its document before loading again.
                _msiTemplate.Remove();
            }

            var fileName = ZlpPathHelper.Combine(ZlpPathHelper.Combine(AppDomain.CurrentDomain.BaseDirectory, "Templates"), "msi_template.xml");
            // Without the file the method returns early and _msiTemplate keeps its current value.
            // A null template is therefore looked for again on every read.
            if (!ZlpIOHelper.FileExists(fileName))
            {
                return;
            }

            XDocument doc;

            using (var reader = new XmlTextReader(fileName))
            {
                // A null resolver stops the reader from fetching external resources such as DTDs.
                reader.XmlResolver = null;
                doc = XDocument.Load(reader, LoadOptions.None);
                reader.Close();
            }

            if (doc.Root != null)
            {
                _msiTemplate = doc.Root;
            } 
        }

        private static void SetSystemData()
        {
            // Only the first select named WQLOperatingSystem is run, and when several objects come
            // back the last one with a Version wins. With no such select, OsVersion is set to 6.
            var wqls = SnapshotConfiguration.WmiSelects.Where(wql => wql.Name.CompareTo("WQLOperatingSystem") == 0);
            if (wqls.Count() > 0)
            {
                using var searcher = new ManagementObjectSearcher(wqls.FirstOrDefault().Select);
                using var managementObjects = searcher.Get();
                foreach (ManagementObject managementObject in managementObjects)
                {
                    if (managementObject["Version"] != null)
                    {
                        OsVersion = OsVersionCalc(managementObject["Version"].ToString(), 6);
                    }
                }
            }
            else
            {
                OsVersion = 6;
            }

            wqls = SnapshotConfiguration.WmiSelects.Where(wql => wql.Name.CompareTo("WQLComputerSystem") == 0);
            if (wqls.Count() > 0)
            {
                using var searcher =
                    new ManagementObjectSearcher(wqls.FirstOrDefault().Select);
                using var managementObjects = searcher.Get();
                foreach (var managementObject in managementObjects)
                {
                    var systemType = managementObject["SystemType"];
                    if (systemType == null)
                    {
                        _systemType = "x86";
                    }
                    else
                    {
                        // Keeps the first three characters in lower case, so a SystemType such as
                        // "x64-based PC" becomes "x64".
                        _systemType = systemType.ToString().Substring(0, 3).ToLower();
                    }
                }
            }
            else
            {
                _systemType = "x86";
            }
        }

        /// <summary>
        /// Combines the parts as major * 256 + minor: "6.1.7601" gives 1537 and "10.0.19045" gives
        /// 2560. A non-numeric or out-of-range part makes Convert.ToInt16 throw, and defValue is
        /// returned instead.
        /// </summary>
        public static long OsVersionCalc(string value, long defValue)
        {
            long result;
            var versions = value.Split(new[] { '.' });
            if (versions.Count() > 0)
            {
                // suppose that versions are less than 256
                var major = versions[0];
                var minor = versions.Count() > 1 ? versions[1] : "0";
                try
                {
                    result = Convert.ToInt16(major) * 256 + Convert.ToInt16(minor);
                }
                catch(Exception)
                {
                    result = defValue;
                }                
            }
            else
            {
                result = defValue;
            }

            return result;
        }
    }
}
