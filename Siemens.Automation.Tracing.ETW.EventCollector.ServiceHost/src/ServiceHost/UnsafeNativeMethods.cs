/*
 * Declares, for P/Invoke, the advapi32 service control manager functions, structures and access
 * flags, plus the RecoverAction values. RecoveryHelper depends on the layouts here. SC_ACTION is
 * two 4-byte ints, 8 bytes in all, and the SERVICE_FAILURE_ACTIONS fields follow the native order.
 */
using System;
using System.Runtime.InteropServices;

/// <summary>
/// Values are cast to int and written as SC_ACTION types, so their order must stay as declared:
/// None through RunCommand map to 0 through 3.
/// </summary>
enum RecoverAction
{
    None,
    Restart,
    Reboot,
    RunCommand
}

namespace Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost
{
    internal static class UnsafeNativeMethods
    {
        internal const int STANDARD_RIGHTS_REQUIRED = 0xF0000;
        internal const int SERVICE_NO_CHANGE = -1;//magic number indicating we should not touch this setting
        /// <summary>
        /// Info level passed to both ChangeServiceConfig2 and QueryServiceConfig2 to select the
        /// failure actions structure.
        /// </summary>
        internal const int SERVICE_CONFIG_FAILURE_ACTIONS = 2;

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern IntPtr LockServiceDatabase(IntPtr hSCManager);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool UnlockServiceDatabase(IntPtr hSCManager);

        /// <summary>
        /// These A entry points, with default ANSI marshaling, receive the service name as an ANSI
        /// string.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "OpenServiceA", SetLastError = true)]
        internal static extern IntPtr OpenService(IntPtr hSCManager, string lpServiceName, ACCESS_TYPE dwDesiredAccess);

        [DllImport("advapi32.dll", EntryPoint = "OpenSCManagerA", SetLastError = true)]
        internal static extern IntPtr OpenSCManager(string lpMachineName, string lpDatabaseName, ServiceControlManagerType dwDesiredAccess);

        [StructLayout(LayoutKind.Sequential)]
        internal class SC_ACTION
        {
            public int type;  //SC_ACTION_TYPES
            public int dwDelay;
        }

        /// <summary>
        /// CharSet.Unicode makes both LPTStr fields wide strings, which matches the wide function
        /// bound for ChangeServiceConfig2.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        internal struct SERVICE_FAILURE_ACTIONS
        {
            public int dwResetPeriod;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpRebootMsg;
            [MarshalAs(UnmanagedType.LPTStr)]
            public string lpCommand;
            public int cActions;
            public IntPtr lpsaActions;
        }

        /// <summary>
        /// With CharSet.Unicode and no exact spelling, the runtime binds this declaration to
        /// ChangeServiceConfig2W.
        /// </summary>
        [DllImport("advapi32.dll", EntryPoint = "ChangeServiceConfig2", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern bool ChangeServiceFailureActions(IntPtr hService, int dwInfoLevel, [MarshalAs(UnmanagedType.Struct)] ref SERVICE_FAILURE_ACTIONS lpInfo);

        /// <summary>
        /// Declared without SetLastError, so Marshal.GetLastWin32Error does not report a failure of
        /// this call.
        /// </summary>
        [DllImport("advapi32.dll", CharSet = CharSet.Unicode)]
        public static extern bool QueryServiceConfig2(IntPtr hService, uint dwInfoLevel, IntPtr buffer, uint cbBufSize, out uint pcbBytesNeeded);

        [DllImport("advapi32.dll", SetLastError = true)]
        internal static extern bool CloseServiceHandle(IntPtr hHandle);

        /// <summary>
        /// Flag values for OpenService; RecoveryHelper passes SERVICE_ALL_ACCESS.
        /// </summary>
        internal enum ACCESS_TYPE : int
        {
            SERVICE_QUERY_CONFIG = 0x1,
            SERVICE_CHANGE_CONFIG = 0x2,
            SERVICE_QUERY_STATUS = 0x4,
            SERVICE_ENUMERATE_DEPENDENTS = 0x8,
            SERVICE_START = 0x10,
            SERVICE_STOP = 0x20,
            SERVICE_PAUSE_CONTINUE = 0x40,
            SERVICE_INTERROGATE = 0x80,
            SERVICE_USER_DEFINED_CONTROL = 0x100,
            SERVICE_ALL_ACCESS = 0xF01FF
        };

        /// <summary>
        /// Flag values for OpenSCManager; RecoveryHelper passes SC_MANAGER_ALL_ACCESS.
        /// </summary>
        internal enum ServiceControlManagerType : int
        {
            SC_MANAGER_CONNECT = 0x1,
            SC_MANAGER_CREATE_SERVICE = 0x2,
            /// <summary>
            /// services installed on the system can be queried for info
            /// </summary>
            SC_MANAGER_ENUMERATE_SERVICE = 0x4,
            SC_MANAGER_LOCK = 0x8,
            SC_MANAGER_QUERY_LOCK_STATUS = 0x10,
            SC_MANAGER_MODIFY_BOOT_CONFIG = 0x20,
            SC_MANAGER_ALL_ACCESS = 0xF003F
        };
    }
}
