using System;
using System.Management;

namespace ROOT.CIMV2
{
    /// <summary>
    /// The WMI class Win32_Process, typed: only what UnGAC calls.
    /// </summary>
    public class Process
    {
        /// <summary>
        /// The scope, such as \\server\ROOT\CIMV2, that Create runs on.
        /// </summary>
        public static ManagementScope StaticScope { get; set; }

        /// <summary>
        /// Starts a process through Win32_Process.Create. Returns its result, 0 when the process
        /// was started.
        /// </summary>
        public static uint Create(string CommandLine, string CurrentDirectory, ManagementBaseObject ProcessStartupInformation, out uint ProcessId)
        {
            ManagementClass classObj = new ManagementClass(StaticScope, new ManagementPath("Win32_Process"), null);
            object[] args = new object[] { CommandLine, CurrentDirectory, ProcessStartupInformation, null };
            uint result = Convert.ToUInt32(classObj.InvokeMethod("Create", args));
            ProcessId = Convert.ToUInt32(args[3]);
            return result;
        }
    }
}
