/*
 * Path helpers built on ZetaLongPaths. NormilizePath turns an empty or relative path into an
 * absolute one against a given root. GetRelativePath expresses one path relative to another by
 * comparing their segments. ReplaceRegexSpecialSymbols escapes a fixed set of regex characters and
 * is marked obsolete.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ZetaLongPaths;

namespace BusinessLayer.Common.Utils
{
    public static class PathUtils
    {
        public static string NormilizePath(string path, string defaultRelative, string defaultRoot)
        {
            // An empty path becomes defaultRoot combined with defaultRelative, but only when
            // defaultRoot is rooted or UNC. Otherwise the process's current directory is used and
            // defaultRelative is ignored.
            if (string.IsNullOrEmpty(path))
            {
                if (!string.IsNullOrEmpty(defaultRoot) && (Path.IsPathRooted(defaultRoot) || defaultRoot.StartsWith(@"\\")))
                {
                    path = ZlpPathHelper.Combine(defaultRoot, defaultRelative);
                }
                else
                {
                    path = Environment.CurrentDirectory;
                }
            }
            else
            {
                if (Path.IsPathRooted(path) || path.StartsWith(@"\\"))
                {
                    return path;
                }

                // Environment.CurrentDirectory is process-wide. It is switched to defaultRoot only
                // for the GetFullPath call, and the finally block restores it even when that call
                // throws.
                var oldEnvironmentDirectory = Environment.CurrentDirectory;
                if (!string.IsNullOrEmpty(defaultRoot) && (Path.IsPathRooted(defaultRoot) || defaultRoot.StartsWith(@"\\")))
                {
                    Environment.CurrentDirectory = defaultRoot;                    
                }

                try
                {
                    path = ZlpPathHelper.GetFullPath(path);
                }
                finally
                {
                    Environment.CurrentDirectory = oldEnvironmentDirectory;
                }
            }
            
            return path;
        }

        public static string GetRelativePath(string path, string basePath)
        {
            if (string.IsNullOrEmpty(path))
            {
                throw new ArgumentNullException("path");
            }

            if (string.IsNullOrEmpty(basePath))
            {
                basePath = Environment.CurrentDirectory;
            }
            
            // When only one of the two paths starts with a backslash, as a UNC path does, path is
            // returned unchanged. The same happens when the roots differ.
            if ((path.StartsWith(@"\") && (!basePath.StartsWith(@"\"))) ||
                (!path.StartsWith(@"\") && basePath.StartsWith(@"\"))) 
            {
                return path;
            }
            
            if (ZlpPathHelper.GetPathRoot(path) != ZlpPathHelper.GetPathRoot(basePath))
            {
                return path;
            }

            var dirSeparator = Path.DirectorySeparatorChar;

            var pathParts = path.Split(dirSeparator);
            var basePathParts = basePath.Split(dirSeparator);
            var pathPartsLength = pathParts.Length;
            var basePathPartsLength = basePathParts.Length;
            var commonPartsLength = pathPartsLength > basePathPartsLength
                ? basePathPartsLength
                : pathPartsLength;

            int i = 0;
            for (i = 0; i < commonPartsLength; i++)
            {
                // Segments are compared case-sensitively, so a difference in case ends the shared
                // part.
                if (!pathParts[i].Equals(basePathParts[i]))
                {
                    break;
                }
            }

            // Every segment of path matched: both point to the same place, or path is a parent of
            // basePath and only the steps up remain.
            if (i == pathPartsLength)
            {
                return i == basePathPartsLength ? "." : String.Join(@"\", Enumerable.Repeat("..", basePathPartsLength - i));
            }

            // Example: path C:\a\b\c.txt against base C:\a\d shares two segments. The rest of path
            // gives b\c.txt, and the one remaining base segment adds ..\, so the result is
            // ..\b\c.txt.
            var sb = new StringBuilder();
            for (var j = i; j < pathPartsLength - 1; j++)
            {
                sb.AppendFormat(@"{0}\", pathParts[j]);
            }

            sb.Append(pathParts[pathPartsLength - 1]);

            var relPath = sb.ToString();
            sb = new StringBuilder();

            for (var j = i; j < basePathPartsLength; j++)
            {
                sb.Append(@"..\");
            }

            relPath = sb.ToString() + relPath;

            return relPath;
        }

        [Obsolete("Use Regex.Escape() instead")]
        public static string ReplaceRegexSpecialSymbols(string path)
        {
            var symbols = new[] { '\\', '.', '$', '[', ']', '{', '}' };
            int pos = path.IndexOfAny(symbols);
            while (pos != -1)
            {
                path = path.Insert(pos, @"\");
                // Skips both the inserted backslash and the symbol, so the same character is not
                // escaped twice: a.b becomes a\.b.
                pos += 2;
                if (pos > path.Length)
                {
                    break;
                }

                pos = path.IndexOfAny(symbols, pos);
            }

            return path;
        }
    }
}
