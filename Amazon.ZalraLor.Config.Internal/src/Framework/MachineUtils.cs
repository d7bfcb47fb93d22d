/*
 * Reduces process memory: MinimizeFootprint forces a full garbage collection, and EmptyWorkingSet
 * calls psapi on the current process handle to trim its working set.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace Amazon.ZalraLor.Config.Internal.Framework
{
    public class MachineUtils
    {
        [DllImport("psapi.dll")]
        private static extern int EmptyWorkingSet(IntPtr hwProc);

        public static void MinimizeFootprint()
        {
            GC.Collect();
        }

        public static void EmptyWorkingSet()
        {
            EmptyWorkingSet(Process.GetCurrentProcess().Handle);
        }
    }
}
