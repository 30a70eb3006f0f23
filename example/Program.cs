using System;
using System.Diagnostics;
using System.IO;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using BusinessLayer.Common.Utils;

namespace Example
{
    /// <summary>
    /// Prints each given file's PE machine type and the app-setting name built from its name, and
    /// logs the step with the performance tags.
    /// </summary>
    internal static class Program
    {
        private static void Main(string[] args)
        {
            Trace.Listeners.Add(new ConsoleTraceListener());
            var watch = Stopwatch.StartNew();
            new CreateMsiLogEvent(BasicLogEvent.LogType.Info, PerfomanceTag.GetStartTag(PerfomanceTag.ParseDirectoriesAndFilesTag));

            foreach (var path in args)
            {
                Console.WriteLine("{0}: {1}, {2}", path, Win32Api.GetDllMachineType(path),
                    AppSettingsNaming.CreateName("APP_", Path.GetFileNameWithoutExtension(path), "PATH"));
            }

            new CreateMsiLogEvent(BasicLogEvent.LogType.Info,
                PerfomanceTag.GetCompletedTag(PerfomanceTag.ParseDirectoriesAndFilesTag, watch.Elapsed, args.Length + " files"));
        }
    }
}
