/*
 * Checks the log events and performance tags through a listener that records each trace line. Each
 * event writes while it is being constructed, so creating it is the whole call.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using BusinessLayer.Common.Constants;
using BusinessLayer.Common.Events;
using Xunit;

namespace BusinessLayer.Common.Tests
{
    public class EventsTests
    {
        /// <summary>
        /// Stores each string it is handed as one entry, so the test can compare lines.
        /// Trace.WriteLine with a category reaches it already formatted as "category: message".
        /// </summary>
        private class ListTraceListener : TraceListener
        {
            public List<string> Lines { get; } = new List<string>();

            public override void Write(string message) => Lines.Add(message);

            public override void WriteLine(string message) => Lines.Add(message);
        }

        [Fact]
        public void LogEventsLogTheirStepAtTheirLevel()
        {
            var listener = new ListTraceListener();
            Trace.Listeners.Add(listener);
            try
            {
                // Only "build failed" shows up in the expected lines, so the third argument is not
                // traced.
                new CreateMsiLogEvent(BasicLogEvent.LogType.Error, "build failed", "not logged");
                // A Warning is expected to come out under the Info category.
                new InstallationMonitoringLogEvent(BasicLogEvent.LogType.Warning, "slow install");
            }
            finally
            {
                // Trace.Listeners is global, so the listener is removed even when an event throws.
                Trace.Listeners.Remove(listener);
            }

            Assert.Equal(new[] { "Error: build failed", "Info: slow install" }, listener.Lines);
        }

        [Fact]
        public void PerformanceTags()
        {
            // With no extra text, the start tag still ends in a space.
            Assert.Equal("[MakeCab] Started ", PerfomanceTag.GetStartTag(PerfomanceTag.MakeCabTag));
            Assert.Equal("[MakeCab] Started x", PerfomanceTag.GetStartTag(PerfomanceTag.MakeCabTag, "x"));
            // 65.25 seconds is written in TimeSpan's default form, 00:01:05.2500000, followed by
            // "; ".
            Assert.Equal("[BuildMsi] Completed: 00:01:05.2500000; ",
                PerfomanceTag.GetCompletedTag(PerfomanceTag.BuildMsiTag, TimeSpan.FromSeconds(65.25)));
        }
    }
}
