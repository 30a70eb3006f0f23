/*
 * Wraps native Windows calls for icons, process modules, registry keys, command-line parsing and
 * short or long path names, and adds two helpers on top. ShortcutIconGet takes a .lnk file's icon
 * from the system image list and saves it to a given path. GetDllMachineType reads a binary's PE
 * header to tell which CPU it targets. Both helpers open files through ZetaLongPaths handles
 * wrapped in FileStreams.
 */
using System;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using ZetaLongPaths;
using ZetaLongPaths.Native;
using FileAccess = ZetaLongPaths.Native.FileAccess;
using FileShare = ZetaLongPaths.Native.FileShare;

namespace BusinessLayer.Common.Utils
{
    public class Win32Api
    {
        #region Structures

        /// <summary>
        /// Managed counterpart of the shell's SHFILEINFO, filled by SHGetFileInfo. The two strings
        /// are marshalled inline as 260- and 80-character buffers, so field order and sizes must
        /// match the native layout.
        /// </summary>
        public struct ShFileInfo
        {
            public IntPtr HiIcon;
            public IntPtr IiIcon;
            public uint DwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string SzDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string SzTypeName;
        }

        /// <summary>
        /// Values of the Machine field in a PE file's COFF header, as returned by
        /// GetDllMachineType.
        /// </summary>
        public enum MachineType : ushort
        {
            IMAGE_FILE_MACHINE_UNKNOWN = 0x0,
            IMAGE_FILE_MACHINE_AM33 = 0x1d3,
            IMAGE_FILE_MACHINE_AMD64 = 0x8664,
            IMAGE_FILE_MACHINE_ARM = 0x1c0,
            IMAGE_FILE_MACHINE_EBC = 0xebc,
            IMAGE_FILE_MACHINE_I386 = 0x14c,
            IMAGE_FILE_MACHINE_IA64 = 0x200,
            IMAGE_FILE_MACHINE_M32R = 0x9041,
            IMAGE_FILE_MACHINE_MIPS16 = 0x266,
            IMAGE_FILE_MACHINE_MIPSFPU = 0x366,
            IMAGE_FILE_MACHINE_MIPSFPU16 = 0x466,
            IMAGE_FILE_MACHINE_POWERPC = 0x1f0,
            IMAGE_FILE_MACHINE_POWERPCFP = 0x1f1,
            IMAGE_FILE_MACHINE_R4000 = 0x166,
            IMAGE_FILE_MACHINE_SH3 = 0x1a2,
            IMAGE_FILE_MACHINE_SH3DSP = 0x1a3,
            IMAGE_FILE_MACHINE_SH4 = 0x1a6,
            IMAGE_FILE_MACHINE_SH5 = 0x1a8,
            IMAGE_FILE_MACHINE_THUMB = 0x1c2,
            IMAGE_FILE_MACHINE_WCEMIPSV2 = 0x169
        }

        #endregion

        #region Constants

        /// <summary>
        /// With this flag SHGetFileInfo returns the system image list handle and puts the icon's
        /// index in the icon-index field.
        /// </summary>
        public const uint ShgfiSysiconindex = 0x00004000; // get system icon index
        public const int IldTransparent = 0x00000001; // display transparent

        #endregion

        #region Native Methods

        /// <summary>
        /// Releases icon handles such as the one ImageList_GetIcon creates.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("shell32.dll")]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes,
            ref ShFileInfo psfi, uint cbSizeFileInfo, uint uFlags);

        [DllImport("comctl32.dll", SetLastError = true)]
        public static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, int flags);

        [DllImport("psapi.dll", SetLastError = true)]
        public static extern bool EnumProcessModules(
            IntPtr hProcess,
            [In, Out, MarshalAs(UnmanagedType.LPArray, ArraySubType = UnmanagedType.U4)]
            IntPtr[] lphModule,
            uint cb,
            [MarshalAs(UnmanagedType.U4)] out uint lpcbNeeded);

        [DllImport("psapi.dll")]
        public static extern uint GetModuleFileNameEx(
            IntPtr hProcess,
            IntPtr hModule,
            [Out] StringBuilder lpBaseName,
            [In, MarshalAs(UnmanagedType.U4)] int nSize);

        [DllImport("advapi32.dll")]
        public static extern int RegQueryValueEx(
            UIntPtr hKey,
            string valueName,
            uint reserved,
            out uint type,
            byte[] data,
            ref uint dataSize);

        /// <summary>
        /// A key opened here must be released with RegCloseKey.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Auto)]
        public static extern int RegOpenKeyEx(
            UIntPtr hKey,
            string subKey,
            int ulOptions,
            int samDesired,
            out UIntPtr hkResult);


        [DllImport("advapi32.dll", SetLastError = false)]
        public static extern int RegCloseKey(UIntPtr hKey);

        /// <summary>
        /// Returns a pointer to an array of pNumArgs string pointers, or zero on failure. The
        /// system allocates the array, and it must be freed with LocalFree.
        /// </summary>
        [DllImport("shell32.dll", SetLastError = true)]
        public static extern IntPtr CommandLineToArgvW(
            [MarshalAs(UnmanagedType.LPWStr)] string lpCmdLine,
            out int pNumArgs);

        /// <summary>
        /// Like GetShortPathName below, returns the number of characters written, the buffer size
        /// needed when longPath is too small, or 0 on failure.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetLongPathName(
            [MarshalAs(UnmanagedType.LPTStr)] string path,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder longPath,
            int longPathLength);

        [DllImport("kernel32.dll", CharSet = CharSet.Auto)]
        public static extern int GetShortPathName(
            [MarshalAs(UnmanagedType.LPTStr)] string path,
            [MarshalAs(UnmanagedType.LPTStr)] StringBuilder shortPath,
            int shortPathLength);

        #endregion

        public static bool ShortcutIconGet(string pSFullPathToLnkFile, string pSPathToSave)
        {
            // Only .lnk files are handled, with the extension compared case-insensitively.
            // Anything else returns false before any native call.
            if (!ZlpPathHelper.GetExtension(pSFullPathToLnkFile).Equals(".lnk", StringComparison.CurrentCultureIgnoreCase))
            {
                return false;
            }

            var fileInfo = new ShFileInfo();
            var iconSize = (uint)Marshal.SizeOf(fileInfo);
            var iconListHandle = SHGetFileInfo(pSFullPathToLnkFile,
                                    0, ref fileInfo, iconSize, ShgfiSysiconindex);

            // The index comes from the struct that SHGetFileInfo just filled. A zero result from
            // ImageList_GetIcon means no icon could be made, and false is returned.
            var iconHandle = ImageList_GetIcon(iconListHandle,
                                        fileInfo.IiIcon.ToInt32(), IldTransparent);
            if (iconHandle == IntPtr.Zero)
            {
                return false;
            }

            var icon = Icon.FromHandle(iconHandle);
            if (icon != null)
            {
                // Any existing file is deleted first, then created again with CreateAlways and
                // written through a FileStream.
                if (ZlpIOHelper.FileExists(pSPathToSave))
                {
                    ZlpIOHelper.DeleteFile(pSPathToSave);
                }

                using (var fs = new FileStream(ZlpIOHelper.CreateFileHandle(pSPathToSave, CreationDisposition.CreateAlways,
                        FileAccess.GenericRead | FileAccess.GenericWrite, FileShare.Read | FileShare.Write), System.IO.FileAccess.Write))
                {
                    icon.Save(fs);
                }
            }

            // Icon.FromHandle does not take ownership of the handle, so the handle is destroyed
            // here after saving.
            DestroyIcon(iconHandle);
            return true;
        }

        public static MachineType GetDllMachineType(string dllPath)
        {
            var retVal = MachineType.IMAGE_FILE_MACHINE_UNKNOWN;
            try
            {
                using (var fs = new FileStream(ZlpIOHelper.CreateFileHandle(dllPath, CreationDisposition.OpenExisting, FileAccess.GenericRead, FileShare.Read),
                    System.IO.FileAccess.Read))
                {
                    var br = new BinaryReader(fs);
                    // Offset 0x3C of the DOS header holds the file offset of the PE header.
                    fs.Seek(0x3c, SeekOrigin.Begin);
                    var peOffset = br.ReadInt32();
                    fs.Seek(peOffset, SeekOrigin.Begin);
                    var peHead = br.ReadUInt32();

                    // The PE header must begin with the bytes P, E, 0, 0, read here as one
                    // little-endian value. The Machine field follows directly after them.
                    if (peHead != 0x00004550)
                    {
                        br.Close();
                        throw new Exception("Can't find PE header");
                    }

                    retVal = (MachineType)br.ReadUInt16();
                    br.Close();
                }
            }
            catch (Exception)
            {
                // Any failure, such as a missing file, a file too short to read, or the signature
                // exception above, returns IMAGE_FILE_MACHINE_UNKNOWN instead of propagating.
                return retVal;
            }

            return retVal;
        }
    }
}
