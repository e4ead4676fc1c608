// Stand-in for the native charger diagnostic engine and the charger it talks to. No native
// library or charger exists here: the charger is "connected" when the user answers the prompt.
using ChargerDiagnosticWrapper;
using System;
using System.Runtime.InteropServices;
using System.Threading;

// The engine's global flags, set and read across threads.
public static class Globals
{
    public static volatile bool _cancel;
    public static volatile bool gfContinueButtonPress;
    public static volatile bool CancelButtonPress;
}

namespace Diagnostic
{
    public unsafe struct TestEvent
    {
        public static TestEvent* Create()
        {
            TestEvent* p = (TestEvent*)Marshal.AllocHGlobal(sizeof(TestEvent));
            *p = default(TestEvent);
            return p;
        }

        public static void Delete(TestEvent* p)
        {
            Marshal.FreeHGlobal((IntPtr)p);
        }

        // This machine has a charger.
        public static ulong IsSupported(TestEvent* p)
        {
            return 1UL;
        }

        public static void SetCancelFlag(TestEvent* p, bool cancel)
        {
            Globals._cancel = cancel;
        }

        // Asks for the charger to be connected, then waits up to 10 seconds for the user to
        // continue (pass: 1) or cancel (0). Throws when no device is named.
        public static ulong TestOnDemand(TestEvent* p, int testId, byte* devId, long reserved)
        {
            string device = Marshal.PtrToStringAnsi((IntPtr)devId);
            if (string.IsNullOrEmpty(device))
            {
                throw new InvalidOperationException("Charger - unable to determine charger");
            }
            DiagWrapper.runTestcb?.Invoke("Prompt", "Connect the charger to " + device + " and press Continue");
            for (int waited = 0; waited < 10000; waited += 100)
            {
                if (Globals.gfContinueButtonPress)
                {
                    return 1UL;
                }
                if (Globals._cancel)
                {
                    Globals.CancelButtonPress = true;
                    return 0UL;
                }
                Thread.Sleep(100);
            }
            return 0UL;
        }
    }
}
