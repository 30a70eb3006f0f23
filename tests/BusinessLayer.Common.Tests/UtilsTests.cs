/*
 * Checks the app-setting name builder, relative and default path handling, code-page detection,
 * and the string and LINQ helpers. It also checks the PE machine-type reader against a hand-built
 * image and against files that are not images.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using BusinessLayer.Common.Utils;
using Xunit;

namespace BusinessLayer.Common.Tests
{
    public class AppSettingsNamingTests
    {
        [Fact]
        public void CreateNameJoinsUpperCasedParts()
        {
            // The prefix goes in front of the name unchanged. The name and suffix are upper-cased
            // and joined with "_".
            Assert.Equal("APP_FOO_PATH", AppSettingsNaming.CreateName("APP_", "Foo", "Path"));
        }

        [Fact]
        public void NamesAreCutAndCleaned()
        {
            // An 80-character name comes back cut to 70 characters and loses its suffix. A
            // 70-character name keeps "_B", giving 72 characters.
            Assert.Equal(new string('A', 70), AppSettingsNaming.CreateName(string.Empty, new string('A', 80), "B"));
            Assert.Equal(72, AppSettingsNaming.CreateName(string.Empty, new string('A', 70), "B").Length);
            // The non-ASCII "é" becomes "_", which gives the double underscore before PATH.
            Assert.Equal("APP_CAF__PATH", AppSettingsNaming.CreateName("APP_", "Café", "Path"));
            // A name starting with a digit gets a leading "_".
            Assert.Equal("_1A_B", AppSettingsNaming.CreateName(string.Empty, "1a", "b"));
            // A product name made only of a non-ASCII letter gives "id".
            Assert.Equal("id", AppSettingsNaming.ParseProductName("é"));
        }

        [Fact]
        public void OldNamesAndPrefixesAreReplacedOnlyWhereFound()
        {
            // "Foo" right after the 4-character prefix is replaced by the upper-cased "BAR". In
            // "APP_X_FOO", "Foo" is not at that position, so the name stays as it is.
            Assert.Equal("APP_BAR_PATH", AppSettingsNaming.CreateNameFromOldName("APP_FOO_PATH", "Bar", "Foo", 4));
            Assert.Equal("APP_X_FOO", AppSettingsNaming.CreateNameFromOldName("APP_X_FOO", "Bar", "Foo", 4));
            // The old prefix matches regardless of case, and the new prefix is upper-cased. A name
            // without the old prefix is returned unchanged.
            Assert.Equal("NEW_FOO", AppSettingsNaming.ChangeNamePrefix("APP_FOO", "new_", "app_"));
            Assert.Equal("X_FOO", AppSettingsNaming.ChangeNamePrefix("X_FOO", "NEW_", "APP_"));
            // With no old name, "BAR" is inserted after the 4-character prefix and the rest is
            // kept. With no old prefix, the new prefix is simply put in front.
            Assert.Equal("APP_BARFOO", AppSettingsNaming.CreateNameFromOldName("APP_FOO", "Bar", null, 4));
            Assert.Equal("NEW_FOO", AppSettingsNaming.ChangeNamePrefix("FOO", "new_", null));
        }
    }

    public class PathUtilsTests
    {
        /// <summary>
        /// Inputs use the platform separator, while the expected relative results use "\".
        /// </summary>
        private static readonly char Sep = Path.DirectorySeparatorChar;

        [Fact]
        public void GetRelativePathWalksUpFromTheBase()
        {
            // From base /a/d, the path steps up once, to /a, and then down into b\c.txt.
            Assert.Equal(@"..\b\c.txt", PathUtils.GetRelativePath($"{Sep}a{Sep}b{Sep}c.txt", $"{Sep}a{Sep}d"));
        }

        [Fact]
        public void GetRelativePathEdgeCases()
        {
            // Equal paths give ".". A path above the base gives one ".." per extra base level. A
            // relative path is returned as given, and an empty path throws ArgumentNullException.
            Assert.Equal(".", PathUtils.GetRelativePath($"{Sep}a{Sep}b", $"{Sep}a{Sep}b"));
            Assert.Equal(@"..\..", PathUtils.GetRelativePath($"{Sep}a", $"{Sep}a{Sep}b{Sep}c"));
            Assert.Equal($"a{Sep}b", PathUtils.GetRelativePath($"a{Sep}b", $"{Sep}a"));
            Assert.Throws<ArgumentNullException>(() => PathUtils.GetRelativePath(string.Empty, $"{Sep}a"));
        }

        [Fact]
        public void NormilizePathKeepsRootedPathsAndDefaultsEmptyOnes()
        {
            var root = Path.GetTempPath();
            // A rooted path is returned as it is. An empty path becomes the second argument,
            // combined with the third argument as its base.
            Assert.Equal(root, PathUtils.NormilizePath(root, "x", null));
            Assert.Equal(Path.Combine(root, "tools"), PathUtils.NormilizePath(string.Empty, "tools", root));
        }
    }

    public class CodePageCheckerTests
    {
        [Fact]
        public void GetMatchingCodePagesFindsSingleByteCodePagesAndCountsThem()
        {
            // 28591 is ISO-8859-1, which can encode "café". Its counter is static and shared
            // between calls, so the test checks at least 1 rather than an exact count.
            var latin1 = CodePageChecker.GetMatchingCodePages("café").Single(info => info.CodePage == 28591);
            Assert.True(CodePageChecker.CodePageMatchCounters[latin1] >= 1);
            // Plain ASCII text gives no matching code pages.
            Assert.Empty(CodePageChecker.GetMatchingCodePages("cafe"));
        }

        [Fact]
        public void FitCodePageRejectsUnmappableText()
        {
            // Japanese characters do not fit ISO-8859-1. Null text counts as fitting.
            Assert.False(CodePageChecker.FitCodePage("日本", 28591));
            Assert.True(CodePageChecker.FitCodePage(null, 28591));
        }
    }

    public class ExtensionMethodsTests
    {
        [Fact]
        public void StringHelpers()
        {
            // Adjacent separators leave an empty piece between them, and an empty string splits
            // into a single empty piece.
            Assert.Equal(new[] { "a", string.Empty, "b" }, "a,,b".Split(ch => ch == ','));
            Assert.Equal(new[] { string.Empty }, string.Empty.Split(ch => ch == ','));
            Assert.Equal(string.Empty, ((object)null).TryParseToString());
            // "TRUE" parses and is written in lower case. "yes" does not parse as a boolean and
            // gives "false".
            Assert.Equal("true", "TRUE".TryParseBooleanToString());
            Assert.Equal("false", "yes".TryParseBooleanToString());
        }

        [Fact]
        public void ForEachRunsInOrder()
        {
            var seen = new List<int>();
            LinqExtensionMethods.ForEach(new[] { 3, 1, 2 }, seen.Add);
            Assert.Equal(new[] { 3, 1, 2 }, seen);
        }
    }

    public class Win32ApiTests
    {
        [Fact]
        public void GetDllMachineTypeReadsThePeHeader()
        {
            // A minimal PE image: "MZ" at offset 0, and the header offset 0x40 stored at 0x3c. At
            // 0x40 come the "PE\0\0" signature and the machine field 0x8664, little-endian, which
            // is AMD64.
            var image = new byte[0x46];
            image[0] = (byte)'M';
            image[1] = (byte)'Z';
            BitConverter.GetBytes(0x40).CopyTo(image, 0x3c);
            new byte[] { (byte)'P', (byte)'E', 0, 0, 0x64, 0x86 }.CopyTo(image, 0x40);
            var path = Path.GetTempFileName();
            File.WriteAllBytes(path, image);

            Assert.Equal(Win32Api.MachineType.IMAGE_FILE_MACHINE_AMD64, Win32Api.GetDllMachineType(path));
            File.Delete(path);
        }

        [Fact]
        public void GetDllMachineTypeGivesUnknownForOtherFiles()
        {
            var path = Path.GetTempFileName();
            // Text without an MZ header gives UNKNOWN. After the file is deleted, the missing path
            // also gives UNKNOWN instead of throwing.
            File.WriteAllText(path, new string('x', 0x80));

            Assert.Equal(Win32Api.MachineType.IMAGE_FILE_MACHINE_UNKNOWN, Win32Api.GetDllMachineType(path));
            File.Delete(path);
            Assert.Equal(Win32Api.MachineType.IMAGE_FILE_MACHINE_UNKNOWN, Win32Api.GetDllMachineType(path));
        }
    }
}
