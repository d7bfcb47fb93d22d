using System;
using System.Runtime.InteropServices;

namespace Ec2Runas
{
    /// <summary>
    /// Declarations of the Windows functions and structures Program uses to run a command as
    /// another user.
    /// </summary>
    internal static class Native
    {
        /// <summary>
        /// PROCESS_INFORMATION, filled in by CreateProcessAsUser.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        internal struct ProcessInformation
        {
            public IntPtr Process;
            public IntPtr Thread;
            public int ProcessId;
            public int ThreadId;
        }

        /// <summary>
        /// PROFILEINFO, the user whose profile LoadUserProfile loads; hProfile receives the HKCU handle.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct ProfileInfo
        {
            public int dwSize;
            public int dwFlags;
            public string lpUserName;
            public string lpProfilePath;
            public string lpDefaultPath;
            public string lpServerName;
            public string lpPolicyPath;
            public IntPtr hProfile;
        }

        /// <summary>
        /// STARTUPINFO for the new process; Size must hold the structure's size.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct StartupInfo
        {
            public int Size;
            public string Reserved;
            public string Desktop;
            public string Title;
            public int X;
            public int Y;
            public int XSize;
            public int YSize;
            public int XCountChars;
            public int YCountChars;
            public int FillAttribute;
            public int Flags;
            public short ShowWindow;
            public short Reserved2;
            public IntPtr Reserved3;
            public IntPtr StdInput;
            public IntPtr StdOutput;
            public IntPtr StdError;
        }

        /// <summary>
        /// Logs a user on and returns the token that represents the user.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool LogonUser(string userName, string domain, string password, int logonType, int logonProvider, out IntPtr token);

        /// <summary>
        /// Loads the profile (and HKCU hive) of the user the token represents.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool LoadUserProfile(IntPtr token, ref ProfileInfo profileInfo);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool UnloadUserProfile(IntPtr token, IntPtr profile);

        /// <summary>
        /// Builds the environment variables of the user the token represents, as a Unicode block.
        /// </summary>
        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool CreateEnvironmentBlock(out IntPtr environment, IntPtr token, bool inherit);

        [DllImport("userenv.dll", SetLastError = true)]
        internal static extern bool DestroyEnvironmentBlock(IntPtr environment);

        /// <summary>
        /// Starts a process in the security context of the user the token represents.
        /// </summary>
        [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        internal static extern bool CreateProcessAsUser(IntPtr token, string applicationName, string commandLine,
            IntPtr processAttributes, IntPtr threadAttributes, bool inheritHandles, uint creationFlags,
            IntPtr environment, string currentDirectory, ref StartupInfo startupInfo, out ProcessInformation processInformation);

        [DllImport("kernel32.dll", SetLastError = true)]
        internal static extern bool CloseHandle(IntPtr handle);
    }
}
