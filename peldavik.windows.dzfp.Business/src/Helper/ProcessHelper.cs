using System.Diagnostics;
using System.Linq;

namespace peldavik.windows.dzfp.Business.Helper
{
    public static class ProcessHelper
    {
        /// <summary>
        /// Match on the process name without the ".exe" extension. It returns true if any instance
        /// is running; processes that exit during the lookup are skipped.
        /// </summary>
        public static bool CheckProcess(string processName)
        {
            return Process.GetProcessesByName(processName).Any();
        }
    }
}
