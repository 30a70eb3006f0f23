/*
 * Tests the static SnapshotConfiguration and SystemData. It covers values read from the config
 * file, the file and app-setting regular-expression rules, and section lookup by node name. It
 * also covers the program property paths taken from the msi template and the parsing of OS version
 * strings. Some tests replace static state, such as AppSettingRegExp and MsiTemplate, and later
 * tests read that state.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml;
using System.Xml.Linq;
using BusinessLayer.Common.Configurations;
using BusinessLayer.Common.Utils;
using Xunit;

namespace BusinessLayer.Common.Tests
{
    /// <summary>
    /// SnapshotConfiguration and SystemData cache their state statically, so every test touching
    /// them sits in this one class and xunit runs them one after another. They read the tests' own
    /// snapshot.config, which has no WQLs.
    /// </summary>
    public class StaticStateTests
    {
        /// <summary>
        /// A node that has only a name. Its SaveConfiguration does nothing, so GetConfigurationNode
        /// can only be matching sections by NodeName.
        /// </summary>
        private class CustomNode : IConfigurationNode
        {
            public CustomNode(string nodeName)
            {
                NodeName = nodeName;
            }

            public string NodeName { get; }

            public void SaveConfiguration(XmlElement element)
            {
            }
        }

        [Fact]
        public void SettingsAreReadAtLoad()
        {
            Assert.Equal("snapshots", SnapshotConfiguration.SnapShotFolderSysTracer);
            Assert.Equal(@"snapshots\SetupCapture", SnapshotConfiguration.SnapShotFolder);
            // The folder is given relative in the config and comes back resolved against the
            // application's base directory.
            Assert.Equal(System.IO.Path.Combine(AppContext.BaseDirectory, @"Tools\msiShortcut"), SnapshotConfiguration.MsiShortcutFolder);
            Assert.Equal(1024u, SnapshotConfiguration.MaxIniFileSize);
            Assert.Equal(512u, SnapshotConfiguration.MaxRegStringVal);
            Assert.True(SnapshotConfiguration.ScanPermissions);
            Assert.True(SnapshotConfiguration.MonitoringMsi);
            Assert.Equal(4, SnapshotConfiguration.IniFileRegExps.Count);
            // With this config, WmiSelects is empty and CodePageList stays null.
            Assert.Empty(SnapshotConfiguration.WmiSelects);
            Assert.Null(SnapshotConfiguration.CodePageList);
        }

        [Fact]
        public void FileRules()
        {
            // The "ini" rules take .ini and .dat files but not .old. A bare ".ini" name paired
            // with a ".txt" extension fails, as does a file with no dot.
            Assert.True(SnapshotConfiguration.CheckFileRegExp("ini", "app.ini", ".ini"));
            Assert.True(SnapshotConfiguration.CheckFileRegExp("ini", "settings.dat", ".dat"));
            Assert.False(SnapshotConfiguration.CheckFileRegExp("ini", "settings.old", ".old"));
            Assert.False(SnapshotConfiguration.CheckFileRegExp("ini", ".ini", ".txt"));
            Assert.False(SnapshotConfiguration.CheckFileRegExp("ini", "readme", ".txt"));
            // The "appended" rules accept an upper-case ".LOG" extension.
            Assert.True(SnapshotConfiguration.CheckFileRegExp("appended", "trace.LOG", ".LOG"));
            Assert.True(SnapshotConfiguration.CheckFileRegExp("binary", "app.dll", ".dll"));
            // The "binary" rules accept .dll but reject .txt and .exe. The "text" rules do not
            // accept .ini.
            Assert.False(SnapshotConfiguration.CheckFileRegExp("binary", "app.txt", ".txt"));
            Assert.False(SnapshotConfiguration.CheckFileRegExp("binary", "setup.exe", ".exe"));
            Assert.False(SnapshotConfiguration.CheckFileRegExp("text", "app.ini", ".ini"));
        }

        [Fact]
        public void AppSettingRules()
        {
            // Four rules go in: an include, an exclude, one with an unknown AppliedTo, and one
            // with the malformed pattern "([".
            SnapshotConfiguration.AppSettingRegExp = new List<SnapshotConfiguration.RegExpData>
            {
                new SnapshotConfiguration.RegExpData(true, "ValueName", "^install", "include"),
                new SnapshotConfiguration.RegExpData(false, "ValueName", "temp$", "exclude"),
                new SnapshotConfiguration.RegExpData(true, "Elsewhere", ".", "no such AppliedTo"),
                new SnapshotConfiguration.RegExpData(true, "ValueContent", "([", "malformed"),
            };
            // After the reload, only the two usable rules remain. The unknown target and the
            // malformed pattern are dropped rather than raising an error.
            SnapshotConfiguration.ReloadAppSettingsRegExps();

            Assert.Equal(2, SnapshotConfiguration.AppSettingsRegExps.Count);
            // "^install" matches "InstallDir", so the comparison ignores case.
            Assert.True(SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.ValueName, "InstallDir"));
            // "InstallTemp" passes the include rule, but the exclude rule "temp$" rejects it.
            Assert.False(SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.ValueName, "InstallTemp"));
            // No ValueContent rule survived the reload, so nothing matches there.
            Assert.False(SnapshotConfiguration.CheckAppSettingRegExp(AppliedToTypeForAppSetting.ValueContent, "InstallDir"));
        }

        [Fact]
        public void ConfigurationNodesGetTheirSection()
        {
            // The config's "Custom" section holds an Item child with the value "1". A name with no
            // section gives null.
            Assert.Equal("1", SnapshotConfiguration.GetConfigurationNode(new CustomNode("Custom")).Element("Item").Value);
            Assert.Null(SnapshotConfiguration.GetConfigurationNode(new CustomNode("Missing")));
        }

        [Fact]
        public void MsiTemplateGivesProgramPropertyPaths()
        {
            // SetProgramPropertyPath reads from the template, so SetMsiTemplate must run first.
            // The test template yields one lower-cased uninstall key.
            SystemData.SetMsiTemplate();
            SystemData.SetProgramPropertyPath();

            Assert.Equal(new[] { @"hkey_local_machine\software\test\uninstall" }, SystemData.ProgramPropertyPath);
        }

        [Fact]
        public void SystemDataFallsBackWithoutWqlEntries()
        {
            // The config has no WQLs, so OsVersion falls back to 6 and SystemType to "x86".
            Assert.Equal(6, SystemData.OsVersion);
            Assert.Equal("x86", SystemData.SystemType);

            // An empty msi_template root makes SetProgramPropertyPath fall back to the standard
            // Windows uninstall key. This replaces the static template for any later reader.
            SystemData.MsiTemplate = new XDocument(new XElement("msi_template")).Root;
            SystemData.SetProgramPropertyPath();

            Assert.Equal(new[] { @"hkey_local_machine\software\microsoft\windows\currentversion\uninstall" },
                SystemData.ProgramPropertyPath);
        }

        [Fact]
        public void OsVersionCalc()
        {
            // The major number goes in the high byte and the minor in the low byte: 6.1.7601 gives
            // 6 * 256 + 1 = 1537, and the build part is ignored. A lone "10" gives 10 * 256 =
            // 2560.
            Assert.Equal(1537, SystemData.OsVersionCalc("6.1.7601", 0));
            Assert.Equal(2560, SystemData.OsVersionCalc("10", 0));
            // A major part that is not a number, or one as large as 70000, gives back the fallback
            // argument, here 5.
            Assert.Equal(5, SystemData.OsVersionCalc("ten.0", 5));
            Assert.Equal(5, SystemData.OsVersionCalc("70000.1", 5));
        }
    }
}
