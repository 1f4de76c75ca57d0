/*
 * Drives the in-process IBackupRestore singleton on the demo target. One test backs up to a zip
 * and checks that the worker finishes and reports every step. The other cancels once the work area
 * appears and checks that the run stops early and leaves nothing behind.
 */
using System;
using System.Collections.Generic;
using System.IO;
using Obrefen.CalveLor.BackupRestore;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    /// <summary>
    /// IBackupRestore as DalneLinUtilities drives it: BackupRestore.getInstance() in this process.
    /// </summary>
    public class BackupRestoreApiTests : ProductFolderTest
    {
        /// <summary>
        /// Records each step number and the last total seen. OnStep chooses what StepCompleted
        /// returns, and it returns true unless a test replaces it.
        /// </summary>
        private class RecordingMonitor : IBackupRestoreMonitor
        {
            public List<int> Steps = new List<int>();
            public int Total;
            public Func<int, bool> OnStep = step => true;

            public bool StepCompleted(int actionNumber, int totalActions, int lastResult, string lastStdOut, string lastStdErr)
            {
                Steps.Add(actionNumber);
                Total = totalActions;
                return OnStep(actionNumber);
            }

            public void OperationCompleted(int status, string statusMsg) { }
            public void OperationCompletedWithWarnings(int status, string statusMsg) { }
            public void OperationFailed(int status, string statusMsg) { }
        }

        private readonly string config;

        public BackupRestoreApiTests()
        {
            // xUnit builds a new instance for each test, so the config is written again for every
            // test.
            config = BackupRestoreJobTests.WriteConfig(root, BackupRestoreJobTests.ProductTargets);
        }

        [Fact]
        public void ExecuteRunsOnAWorkerAndReportsEachStep()
        {
            IBackupRestore br = BackupRestore.getInstance();
            var monitor = new RecordingMonitor();
            string zip = Path.Combine(root, "api.zip");

            br.Execute("demo", "backup", zip, installDir, config, monitor);
            // Waits up to two minutes for the worker and takes its result.
            int result = br.ResultOfExecution(TimeSpan.FromMinutes(2));

            Assert.Equal(0, result);
            Assert.False(br.IsExecuting());
            Assert.True(File.Exists(zip));
            // The final report must carry an actionNumber equal to totalActions, for example step
            // 5 of 5.
            Assert.Equal(monitor.Total, monitor.Steps[monitor.Steps.Count - 1]);
        }

        [Fact]
        public void CancelStopsBetweenStepsAndCleansUp()
        {
            IBackupRestore br = BackupRestore.getInstance();
            var monitor = new RecordingMonitor();
            string workArea = Path.Combine(root, "backupWorkarea", "assembly");
            bool workAreaMade = false;
            // Cancels from inside the step callback once the work area exists, so the cancel lands
            // in the middle of the run.
            monitor.OnStep = step =>
            {
                if (Directory.Exists(workArea))
                {
                    workAreaMade = true;
                    br.Cancel(true, true);
                }
                return true;
            };

            br.Execute("demo", "backup", Path.Combine(root, "canceled.zip"), installDir, config, monitor);

            // A canceled run is expected to return 1000, not 0.
            Assert.Equal(1000, br.ResultOfExecution(TimeSpan.FromMinutes(2)));
            Assert.True(workAreaMade);
            // Cancel must have removed the work area and left no zip, and fewer steps than the
            // total must have been reported.
            Assert.False(Directory.Exists(workArea));
            Assert.False(File.Exists(Path.Combine(root, "canceled.zip")));
            Assert.True(monitor.Steps.Count < monitor.Total);
        }
    }
}
