/*
 * Runs DiagWrapper through the engine's prompt: each test builds a callback with Host, calls
 * RunTest, then checks GetResults and GetResultList. The answer to the prompt steers the run: a
 * nested SUSPEND_AND_RESUME run passes it, SetCancelFlag aborts it, and giving no answer fails it
 * once the engine's wait runs out.
 */
using NativeInterfaces;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using static Constants;
using STATUSCODE = Torritix.Common.DiagWrapper.Helper.STATUSCODE;

// The engine's flags are global, so no two tests run it at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ChargerDiagnosticWrapper.Tests
{
    public class DiagWrapperTests
    {
        // The host's part: answers the engine's prompt and records every other key and value.
        static RunTestCallback Host(List<string> statuses, Action answer)
        {
            // A null answer is passed only where no prompt is sent, as with an empty device id,
            // where the engine throws before prompting.
            return (key, value) =>
            {
                if (key == "Prompt") answer();
                else statuses.Add(key + "=" + value);
            };
        }

        [Fact]
        public void ContinuedTestPasses()
        {
            using DiagWrapper wrapper = new DiagWrapper();
            List<string> statuses = new List<string>();
            // The nested SUSPEND_AND_RESUME run raises the continue flag that the engine checks
            // every 100 ms, so the outer run returns true.
            Assert.True(wrapper.RunTest((int)TESTID.ALL_TESTS, "CHG1", Host(statuses, () => wrapper.RunTest((int)TESTID.SUSPEND_AND_RESUME, "CHG1", null))));
            Assert.Equal("Charger Test Passed", wrapper.GetResults());
            // A second read returns empty text, so reading the results clears them.
            Assert.Equal("", wrapper.GetResults());
            Assert.Equal(Tuple.Create((int)TESTID.ALL_TESTS, "CHG1", "D0000", "Charger - testing success", STATUSCODE.PASSED), Assert.Single(wrapper.GetResultList()));
            // The prompt goes to the answer and not to the list, so only the status is recorded.
            Assert.Equal(new[] { "TestStatus=Passed" }, statuses);
        }

        [Fact]
        public void CancelledTestIsAbortedAndTheNextUnansweredOneFails()
        {
            using DiagWrapper wrapper = new DiagWrapper();
            List<string> statuses = new List<string>();
            // Test id 5 is outside TESTID, yet it still prompts and is recorded under that id.
            Assert.False(wrapper.RunTest(5, "CHG1", Host(statuses, () => wrapper.SetCancelFlag(true))));
            Assert.Equal("Charger Test Cancelled", wrapper.GetResults());
            Assert.Equal(Tuple.Create(5, "CHG1", "D0005", "Charger - testing aborted", STATUSCODE.ABORTED), Assert.Single(wrapper.GetResultList()));
            // Nobody answers: the engine gives up, and the run is not reported as cancelled.
            Assert.False(wrapper.RunTest((int)TESTID.ALL_TESTS, "CHG1", Host(statuses, () => { })));
            // With no answer, the engine's loop runs its full ten seconds, so this test is slow.
            Assert.Equal("Charger Test Failed", wrapper.GetResults());
            // The aborted tuple from the first run is no longer listed.
            Assert.Equal(Tuple.Create((int)TESTID.ALL_TESTS, "CHG1", "D0001", "Charger - testing fail", STATUSCODE.FAILED), Assert.Single(wrapper.GetResultList()));
            Assert.Equal(new[] { "TestStatus=Aborted", "TestStatus=Failed" }, statuses);
        }

        [Fact]
        public void UndeterminedChargerFailsAllTestsOnly()
        {
            using DiagWrapper wrapper = new DiagWrapper();
            List<string> statuses = new List<string>();
            // The engine throws on the empty device id, and RunTest reports this as a failed
            // result instead of letting the exception out.
            Assert.False(wrapper.RunTest((int)TESTID.ALL_TESTS, "", Host(statuses, null)));
            Assert.Equal("Charger Test Failed", wrapper.GetResults());
            Assert.Equal(Tuple.Create((int)TESTID.ALL_TESTS, "", "D0502", "Charger - Unable to determine charger", STATUSCODE.FAILED), Assert.Single(wrapper.GetResultList()));
            // The same failure under test id 5 returns false but records no text, tuple or status.
            Assert.False(wrapper.RunTest(5, "", Host(statuses, null)));
            Assert.Equal("", wrapper.GetResults());
            Assert.Empty(wrapper.GetResultList());
            Assert.Equal(new[] { "TestStatus=Failed" }, statuses);
        }

        [Fact]
        public void ResumeAloneRaisesTheContinueFlagAndRecordsNothing()
        {
            using DiagWrapper wrapper = new DiagWrapper();
            Assert.False(wrapper.RunTest((int)TESTID.SUSPEND_AND_RESUME, "CHG1", null));
            Assert.True(Globals.gfContinueButtonPress);
            Assert.Equal("", wrapper.GetResults());
            Assert.Empty(wrapper.GetResultList());
        }

        [Fact]
        public void ConfigurationListsTheShippedChargersInFileOrder()
        {
            using DiagWrapper wrapper = new DiagWrapper();
            // GetConfiguration reads the charger list from the working directory on each call, as
            // the empty folder below shows.
            Assert.Equal("Charger 1,CHG1,Charger\nCharger 2,CHG2,Charger\n", wrapper.GetConfiguration());
            string folder = Environment.CurrentDirectory;
            DirectoryInfo empty = Directory.CreateTempSubdirectory();
            Environment.CurrentDirectory = empty.FullName;
            try
            {
                Assert.Equal("", wrapper.GetConfiguration());
            }
            finally
            {
                // Restoring the directory in finally lets later tests find the charger list even
                // when the assertion fails; the folder is still empty, so Delete succeeds.
                Environment.CurrentDirectory = folder;
                empty.Delete();
            }
        }
    }
}
