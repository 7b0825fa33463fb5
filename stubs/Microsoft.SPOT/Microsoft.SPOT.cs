// Stands in for the .NET Micro Framework runtime (Microsoft.SPOT, Microsoft.SPOT.Hardware),
// which no registry serves: only the members that the controller calls.
using System;
using System.Diagnostics;
using System.Resources;

namespace Microsoft.SPOT
{
    public static class Debug
    {
        // Writes the text as a line to standard output, without the NULs that pad the queue's records
        public static void Print(string text)
        {
            Console.WriteLine(text.Replace("\0", ""));
        }
    }

    public static class ResourceUtility
    {
        public static object GetObject(ResourceManager resourceManager, Enum id)
        {
            return resourceManager.GetObject(id.ToString());
        }
    }
}

namespace Microsoft.SPOT.Hardware
{
    public static class Utility
    {
        private static readonly Stopwatch machineTime = Stopwatch.StartNew();

        // The time since the program started, from a monotonic clock
        public static TimeSpan GetMachineTime()
        {
            return machineTime.Elapsed;
        }
    }
}
