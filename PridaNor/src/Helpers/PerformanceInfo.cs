/*
 * Reports total and currently available physical memory in mebibytes. Each call reads a new
 * ComputerInfo and integer-divides its byte count by 1,048,576.
 */
using Microsoft.VisualBasic.Devices;

namespace PridaNor.Helpers
{
    public static class PerformanceInfo
    {
        public static long GetTotalMemoryInMiB()
        {
            return (long)(new ComputerInfo().TotalPhysicalMemory / (1024 * 1024));
        }

        public static long GetPhysicalAvailableMemoryInMiB()
        {
            return (long)(new ComputerInfo().AvailablePhysicalMemory / (1024 * 1024));
        }
    }
}
