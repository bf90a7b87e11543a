using System;
using System.Diagnostics;
using System.Management;

namespace Welronix.Util
{
    public class PerformanceUtil
    {
        private object perfLock = new object();
        private PerformanceCounter perfProc;
        private PerformanceCounter perfMem;
        private PerformanceCounter perfThread;
        
        public double PerfProcTime()
        {
            lock (perfLock)
            {
                if (null == perfProc)
                {
                    perfProc = new PerformanceCounter("Processor", "% Processor Time", "_Total", true);
                }
                return perfProc.NextValue();
            }
        }

        public long PerfAvailableMem()
        {
            lock (perfLock)
            {
                if (null == perfMem)
                {
                    perfMem = new PerformanceCounter("Memory", "Available Mbytes", true);
                }
                return (long)perfMem.RawValue;
            }
        }

        public long PerfTotalMem()
        {
            ManagementClass mc = new ManagementClass("Win32_ComputerSystem");
            foreach (ManagementObject mo in mc.GetInstances())
            {
                return (long) Math.Round(Convert.ToDouble(mo.Properties["TotalPhysicalMemory"].Value) / 1024 / 1024, 2);
            }
            return 0;
        }

        public int PerfNumThreads()
        {
            lock (perfLock)
            {
                if (perfThread == null)
                {
                    perfThread = new PerformanceCounter("System", "Threads", true);
                }
                return (int)perfThread.RawValue;
            }
        }
    }
}
