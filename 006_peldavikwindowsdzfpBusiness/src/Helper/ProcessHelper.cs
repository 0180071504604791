using System.Diagnostics;
using System.Linq;

namespace peldavik.windows.dzfp.Business.Helper
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Exact, case-sensitive match on the process name without the ".exe" extension. It returns
        /// true if any instance is running.
        /// </summary>
        public static bool CheckProcess(string processName)
        {
            Process[] allProcesses = Process.GetProcesses();
            return allProcesses.Any(x => x.ProcessName == processName);
        }
    }
}
