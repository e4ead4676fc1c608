using ChargerDiagnosticWrapper;
using System;
using static Constants;

namespace ChargerDiagnosticExample
{
    // The host's part: lists the chargers, runs all tests on the device named by the first argument,
    // answers the engine's prompt from standard input ("c" continues, "x" cancels) and prints the outcome.
    class Program
    {
        static void Main(string[] args)
        {
            string devId = args.Length > 0 ? args[0] : "";
            DiagWrapper wrapper = new DiagWrapper();
            Console.Write(wrapper.GetConfiguration());

            bool passed = wrapper.RunTest((int)TESTID.ALL_TESTS, devId, (key, value) =>
            {
                Console.WriteLine(key + ": " + value);
                if (key != "Prompt") return;
                string answer = Console.ReadLine();
                if (answer == "c") wrapper.RunTest((int)TESTID.SUSPEND_AND_RESUME, devId, null);
                else if (answer == "x") wrapper.SetCancelFlag(true);
            });

            Console.WriteLine("RunTest returned " + passed);
            Console.WriteLine(wrapper.GetResults());
            foreach (var result in wrapper.GetResultList())
            {
                Console.WriteLine(result);
            }
            wrapper.Dispose();
        }
    }
}
