/*
 * Checks how SnapshotProgress derives its counts and finished flags from the selection and state
 * of its scanned items. It also checks that a ScannedItem raises PropertyChanged only when a value
 * really changes, and how DisplayName is built.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;
using static BusinessLayer.Common.Configurations.SnapshotConfiguration;

namespace BusinessLayer.Common.Tests
{
    public class SnapshotProgressTests
    {
        /// <summary>
        /// Each item is named after its step type, so names are unique within a test.
        /// </summary>
        private static ScannedItem Item(SnapshotStepType type, bool selected, ScanState state = ScanState.None) =>
            new ScannedItem { Name = type.ToString(), Type = type, IsSelected = selected, State = state };

        [Fact]
        public void ProgressCountsSelectedStepsAndResets()
        {
            var progress = new SnapshotProgress();
            var registry = Item(SnapshotStepType.Registry, true);
            progress.ScannedItems.AddRange(new[]
            {
                Item(SnapshotStepType.LocalDrive, true, ScanState.Complete),
                registry,
                Item(SnapshotStepType.Permissions, false),
                Item(SnapshotStepType.Zipping, true),
                Item(SnapshotStepType.Comparing, true),
            });

            // Registry is selected but not complete, so the scan is not finished. The unselected
            // Permissions item never holds it back.
            Assert.False(progress.IsScanFinished);
            registry.State = ScanState.Complete;
            Assert.True(progress.IsScanFinished);
            // Three of the four selected items count as snapshot steps: LocalDrive, Registry and
            // Zipping. Comparing is left out and is counted by TotalCompareNum instead.
            Assert.Equal(3, progress.TotalSnapshotNum);
            Assert.False(progress.IsSnapshotFinished);

            // The item is changed in place through the list, so the progress reads live item state
            // rather than a copy.
            progress.ScannedItems.Single(item => item.Type == SnapshotStepType.Zipping).State = ScanState.Complete;
            Assert.True(progress.IsSnapshotFinished);
            Assert.Equal(1, progress.TotalCompareNum);

            // Reset clears the finished count but keeps each item's selection.
            progress.Reset();
            Assert.Equal(0, progress.FinishedNum);
            Assert.True(registry.IsSelected);
        }

        [Fact]
        public void ScannedItemNotifiesOnlyRealChanges()
        {
            var item = Item(SnapshotStepType.LocalDrive, true);
            var changed = new List<string>();
            item.PropertyChanged += (sender, e) => changed.Add(e.PropertyName);

            // These two sets repeat the current values, so only the next two sets are expected to
            // notify.
            item.IsSelected = true;
            item.State = ScanState.None;
            item.IsSelected = false;
            item.State = ScanState.Scanning;

            Assert.Equal(new[] { "IsSelected", "State" }, changed);
        }

        [Fact]
        public void DriveDisplayNameShowsItsDescription()
        {
            var drive = new ScannedItem { Name = "C:", Type = SnapshotStepType.LocalDrive };
            Assert.Equal("C:", drive.DisplayName);
            // Once a description is set, DisplayName becomes "Name (Description)". Before that it
            // is the name alone.
            drive.Description = "Local Fixed Disk";
            Assert.Equal("C: (Local Fixed Disk)", drive.DisplayName);
        }
    }
}
