// Stand-in for the ZetaLongPaths library, which no package registry serves: only the members this
// project calls, each handing the call on to System.IO.
using System;
using System.IO;
using Microsoft.Win32.SafeHandles;

namespace ZetaLongPaths
{
    public static class ZlpPathHelper
    {
        public static string Combine(string path1, string path2)
        {
            return Path.Combine(path1, path2);
        }

        public static string GetExtension(string path)
        {
            return Path.GetExtension(path);
        }

        public static string GetFullPath(string path)
        {
            return Path.GetFullPath(path);
        }

        public static string GetPathRoot(string path)
        {
            return Path.GetPathRoot(path);
        }
    }

    public static class ZlpIOHelper
    {
        public static bool FileExists(string path)
        {
            return File.Exists(path);
        }

        public static bool DirectoryExists(string path)
        {
            return Directory.Exists(path);
        }

        public static void CreateDirectory(string path)
        {
            Directory.CreateDirectory(path);
        }

        public static void DeleteFile(string path)
        {
            File.Delete(path);
        }

        public static SafeFileHandle CreateFileHandle(string path, Native.CreationDisposition creationDisposition,
            Native.FileAccess fileAccess, Native.FileShare fileShare)
        {
            // Any disposition other than CreateAlways opens an existing file here, and only the
            // two access flags are mapped. ZetaLongPaths instead passes the disposition and access
            // straight to Win32 CreateFile.
            var mode = creationDisposition == Native.CreationDisposition.CreateAlways ? FileMode.Create : FileMode.Open;
            var access = (fileAccess.HasFlag(Native.FileAccess.GenericRead) ? System.IO.FileAccess.Read : 0) |
                         (fileAccess.HasFlag(Native.FileAccess.GenericWrite) ? System.IO.FileAccess.Write : 0);
            // The share flags carry the same values as System.IO.FileShare's.
            return File.OpenHandle(path, mode, access, (System.IO.FileShare)fileShare);
        }
    }
}

namespace ZetaLongPaths.Native
{
    public enum CreationDisposition
    {
        CreateAlways = 2,
        OpenExisting = 3
    }

    [Flags]
    public enum FileAccess : uint
    {
        GenericRead = 0x80000000,
        GenericWrite = 0x40000000
    }

    [Flags]
    public enum FileShare : uint
    {
        Read = 0x00000001,
        Write = 0x00000002
    }
}
