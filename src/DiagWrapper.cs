/*
 * Wraps a native charger test object: the constructor creates it, the handlers run tests and
 * queries against it, and Dispose deletes it. RunTest copies the device id into unmanaged memory
 * and calls the native test while holding the instance mutex. It then turns the outcome into a
 * summary string, a list of result tuples and a status callback. GetResults and GetResultList
 * return what the last RunTest stored. GetConfiguration asks the native object whether it is
 * supported, then lists charger entries from an XML file.
 */
using NativeInterfaces;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using static Constants;


namespace ChargerDiagnosticWrapper
{
    public class DiagWrapper : IDisposable
    {
        /// <summary>
        /// Static, so all instances share it; RunTest overwrites it only when given a non-null
        /// callback, so passing null keeps the earlier one.
        /// </summary>
        public static RunTestCallback runTestcb = null;
        /// <summary>
        /// Created in the constructor, passed to every native call, and deleted in Cleanup.
        /// </summary>
        unsafe Diagnostic.TestEvent* ChargerTest;
        /// <summary>
        /// Serialises the TestOnDemand and IsSupported calls; each path releases it before doing
        /// any further work.
        /// </summary>
        System.Threading.Mutex mut;
        int _testId;
        string _devId;

        public Torritix.Common.DiagWrapper.Helper.CallbackData CallbackInfo;
        public string TestResults;
        /// <summary>
        /// Each tuple holds test id, device id, result code, message and status.
        /// </summary>
        public List<Tuple<int, string, string, string, Torritix.Common.DiagWrapper.Helper.STATUSCODE>> TestResultList;

        public unsafe DiagWrapper()
        {
            this.ChargerTest = Diagnostic.TestEvent.Create();
            this.mut = new System.Threading.Mutex();
            this.TestResults = "";
            GC.KeepAlive(this);
        }
        unsafe void Cleanup()
        {
            Diagnostic.TestEvent.Delete(this.ChargerTest);
            if (this.mut != null) this.mut.Dispose();
            GC.KeepAlive(this);
        }

        [return: MarshalAs(UnmanagedType.U1)]
        public unsafe bool RunTest(int testId, string devId, RunTestCallback RunTestcb)
        {
            bool TestStatus = false;
            // Clears the previous run's summary and result list so that they describe only this
            // run.
            TestResults = "";

            Globals._cancel = false;
            _testId = testId;
            _devId = devId;

            TestResultList = new List<Tuple<int, string, string, string, Torritix.Common.DiagWrapper.Helper.STATUSCODE>>();

            // SUSPEND_AND_RESUME never reaches native code: it only sets the continue flag and
            // returns false, leaving the new list empty.
            if (_testId == (int)TESTID.SUSPEND_AND_RESUME)
            {
                Globals.gfContinueButtonPress = true;
                return false;
            }
            Globals.gfContinueButtonPress = false;

            // The native call takes a byte pointer, so the id is copied as ANSI into unmanaged
            // memory; both exit paths free it after the mutex is released.
            System.IntPtr _IPDevId = Marshal.StringToHGlobalAnsi(devId);
            byte* _ucharDevId = (byte*)_IPDevId.ToPointer();

            if (RunTestcb != null)
            {
                DiagWrapper.runTestcb = RunTestcb;
            }

            this.mut.WaitOne();
            try
            {
                // Any nonzero native return counts as a pass.
                TestStatus = Diagnostic.TestEvent.TestOnDemand(this.ChargerTest, testId, _ucharDevId, 0) != 0UL;
            }
            catch (Exception exc)
            {
                // If the native call throws, the status stays false; only ALL_TESTS records a
                // failure, with code D0502.
                this.mut.ReleaseMutex();
                System.Console.WriteLine(exc.Message);
                Marshal.FreeHGlobal(_IPDevId);
                if (testId == (int)TESTID.ALL_TESTS)
                {
                    TestResults = "Charger Test Failed";
                    TestResultList.Add(new Tuple<int, string, string, string, Torritix.Common.DiagWrapper.Helper.STATUSCODE>((int)TESTID.ALL_TESTS, _devId, "D0502", "Charger - Unable to determine charger", Torritix.Common.DiagWrapper.Helper.STATUSCODE.FAILED));
                    RunTestcb?.Invoke("TestStatus", "Failed");
                }
                return TestStatus;
            }
            this.mut.ReleaseMutex();
            Marshal.FreeHGlobal(_IPDevId);
            // Cancellation is checked before plain failure, so a cancelled run of any test id
            // records ABORTED and resets the flag. Passes and plain failures are recorded only for
            // ALL_TESTS. For example, ALL_TESTS returning 0 without a cancel gives "Charger Test
            // Failed" and D0001.
            if (TestStatus == true)
            {
                if (testId == (int)TESTID.ALL_TESTS)
                {
                    TestResults = "Charger Test Passed";
                    TestResultList.Add(new Tuple<int, string, string, string, Torritix.Common.DiagWrapper.Helper.STATUSCODE>((int)TESTID.ALL_TESTS, _devId, "D0000", "Charger - testing success", Torritix.Common.DiagWrapper.Helper.STATUSCODE.PASSED));
                    RunTestcb?.Invoke("TestStatus", "Passed");
                }
            }
            else if (Globals.CancelButtonPress)
            {
                TestResults = "Charger Test Cancelled";
                TestResultList.Add(new Tuple<int, string, string, string, Torritix.Common.DiagWrapper.Helper.STATUSCODE>(testId, _devId, "D0005", "Charger - testing aborted", Torritix.Common.DiagWrapper.Helper.STATUSCODE.ABORTED));
                RunTestcb?.Invoke("TestStatus", "Aborted");
                Globals.CancelButtonPress = false;
            }
            else if (testId == (int)TESTID.ALL_TESTS)
            {
                TestResults = "Charger Test Failed";
                TestResultList.Add(new Tuple<int, string, string, string, Torritix.Common.DiagWrapper.Helper.STATUSCODE>((int)TESTID.ALL_TESTS, _devId, "D0001", "Charger - testing fail", Torritix.Common.DiagWrapper.Helper.STATUSCODE.FAILED));
                RunTestcb?.Invoke("TestStatus", "Failed");
            }
            GC.KeepAlive(this);
            return TestStatus;
        }

        public string GetResults()
        {
            // Read-once: the summary is cleared, so a second call returns "".
            string resStr = TestResults;
            TestResults = "";
            return resStr;
        }

        public List<Tuple<int, string, string, string, Torritix.Common.DiagWrapper.Helper.STATUSCODE>> GetResultList()
        {
            // Returns the live list; the next RunTest assigns a new list, so a caller's reference
            // keeps the older results.
            return this.TestResultList;
        }

        public unsafe string GetConfiguration()
        {

            // Stays empty when the object is unsupported, when the native query throws, or when
            // the file cannot be opened.
            string devConfig = "";
            this.mut.WaitOne();
            bool supported;
            try
            {
                supported = Diagnostic.TestEvent.IsSupported(this.ChargerTest) != 0UL;
            }
            catch (Exception exc)
            {
                this.mut.ReleaseMutex();
                Console.WriteLine(exc.Message);
                return devConfig;
            }
            this.mut.ReleaseMutex();
            if (supported)
            {

                System.IO.StreamReader myFile = null;
                try
                {
                    // A relative path, resolved against the process's current directory.
                    myFile = System.IO.File.OpenText("charger_configuration.xml");
                }
                catch (Exception exc)
                {
                    Console.WriteLine(exc.Message);
                    GC.KeepAlive(this);
                    return devConfig;
                }

                string xmlData = myFile.ReadToEnd();
                myFile.Close();

                System.Xml.XmlDocument dc = new System.Xml.XmlDocument();
                dc.LoadXml(xmlData);
                System.Xml.XmlNodeList deviceNodes = dc.GetElementsByTagName("Device");
                // For each Device whose Commodity text is exactly "Charger", appends name,
                // mnemonic and commodity. For example, one match gives "Name,Mnem,Charger\n".
                for (int i = 0; i < deviceNodes.Count; i++)
                {
                    if (deviceNodes[i].SelectSingleNode("Commodity").InnerText.Equals("Charger"))
                    {
                        devConfig += deviceNodes[i].SelectSingleNode("DeviceName").InnerText + ",";
                        devConfig += deviceNodes[i].SelectSingleNode("DeviceMnemonic").InnerText + ",";
                        devConfig += deviceNodes[i].SelectSingleNode("Commodity").InnerText + "\n";
                    }
                }

            }
            GC.KeepAlive(this);
            return devConfig;
        }

        public unsafe void SetCancelFlag([MarshalAs(UnmanagedType.U1)] bool cancel)
        {
            // Does not wait on the mutex, so it can be called while RunTest is blocked in the
            // native test.
            Diagnostic.TestEvent.SetCancelFlag(this.ChargerTest, cancel);
            GC.KeepAlive(this);
        }

        protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            // Only the explicit Dispose path frees native resources; a false argument does
            // nothing.
            if (disposing)
            {
                this.Cleanup();
            }
        }
        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
    }
}
