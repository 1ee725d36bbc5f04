/*
 * Sets and reads the failure recovery actions of one Windows service through the service control
 * manager. Each public call opens the manager and then the named service with full access. At the
 * first step that fails, it writes an error to the Application event log and stops, without
 * raising an exception. ChangeRecoveryOption writes three actions with no delay; GetRecoveryOption
 * reads them back or returns null. Dispose closes the handles from the most recent call, service
 * first.
 */
using System;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.ConstrainedExecution;
using System.Runtime.InteropServices;

namespace Siemens.Automation.Tracing.ETW.EventCollector.ServiceHost
{
    internal class RecoveryHelper : IDisposable
    {
        /// <summary>
        /// Replaced on each call to OpenServiceManager; a zero handle marks a failed open.
        /// </summary>
        private ServiceSafeHandle m_ServiceManagerHandle;
        private ServiceSafeHandle m_ServiceHandle;
        private bool m_Disposed;
        private string m_ServiceName = string.Empty;

        internal RecoveryHelper(string serviceName)
        {
            m_ServiceName = serviceName;
        }

        internal void ChangeRecoveryOption(RecoverAction firstFailureAction, RecoverAction secondFailureAction, RecoverAction thirdFailureAction)
        {
            if (!OpenServiceManager())
            {
                return;
            }

            if (!OpenService())
            {
                return;
            }

            SetRecoveryActions(firstFailureAction, secondFailureAction, thirdFailureAction);
        }

        internal RecoverAction[] GetRecoveryOption()
        {
            if (!OpenServiceManager())
            {
                return null;
            }

            if (!OpenService())
            {
                return null;
            }

            return GetRecoveryActions();
        }

        private bool OpenServiceManager()
        {
            // Null machine and database names select the local machine's active service database;
            // full access requires administrative rights.
            IntPtr serviceManagerHandle = UnsafeNativeMethods.OpenSCManager(null, null, UnsafeNativeMethods.ServiceControlManagerType.SC_MANAGER_ALL_ACCESS);
            m_ServiceManagerHandle = new ServiceSafeHandle(serviceManagerHandle);
            if (m_ServiceManagerHandle.IsInvalid)
            {
                // Must follow the failed call directly, since LogNativeError reads the last Win32
                // error that call left.
                LogNativeError("open the ServiceManager");
                return false;
            }
            return true;
        }

        private bool OpenService()
        {
            // Uses the manager handle from OpenServiceManager, so that call has to come first.
            IntPtr serviceHandle = UnsafeNativeMethods.OpenService(m_ServiceManagerHandle.Handle, m_ServiceName, UnsafeNativeMethods.ACCESS_TYPE.SERVICE_ALL_ACCESS);
            m_ServiceHandle = new ServiceSafeHandle(serviceHandle);
            if (m_ServiceHandle.IsInvalid)
            {
                LogNativeError("open the service");
                return false;
            }
            return true;
        }

        private void SetRecoveryActions(RecoverAction firstFailureAction, RecoverAction secondFailureAction, RecoverAction thirdFailureAction)
        {
            const int NoDelay = 0;
            const int NumberOfActionCount = 3;
            // Each action is a (type, delay) pair laid out like SC_ACTION. For Restart, Restart,
            // None the array is {1, 0, 1, 0, 0, 0}: six ints, 24 bytes, the same size as the three
            // 8-byte SC_ACTION entries allocated below.
            int[] actionCommands = new int[NumberOfActionCount * 2] { (int)firstFailureAction, NoDelay, (int)secondFailureAction, NoDelay, (int)thirdFailureAction, NoDelay };
            IntPtr lpAction = AllocateMemory(NumberOfActionCount * Marshal.SizeOf<UnsafeNativeMethods.SC_ACTION>());
            if (lpAction == IntPtr.Zero)
            {
                return;
            }
            // The length counts ints, not bytes, so the six values fill the 24-byte buffer.
            Marshal.Copy(actionCommands, 0, lpAction, actionCommands.Length);
            // lpsaActions points at the buffer, which must stay allocated until
            // ChangeServiceFailureActions returns.
            UnsafeNativeMethods.SERVICE_FAILURE_ACTIONS sfa = new UnsafeNativeMethods.SERVICE_FAILURE_ACTIONS()
            {
                cActions = NumberOfActionCount,
                dwResetPeriod = 1,
                lpCommand = null,
                lpRebootMsg = "Service failed to start! Restarting...",
                lpsaActions = lpAction
            };
            if (!UnsafeNativeMethods.ChangeServiceFailureActions(m_ServiceHandle.Handle, UnsafeNativeMethods.SERVICE_CONFIG_FAILURE_ACTIONS, ref sfa))
            {
                // A failure is only logged; the buffer is still freed below.
                LogNativeError("set recovery options for the service " + m_ServiceName);
            }
            Marshal.FreeHGlobal(lpAction);
        }


        private RecoverAction[] GetRecoveryActions()
        {
            IntPtr ptrBuf = IntPtr.Zero;
            try
            {
                uint dwBytesNeeded;
                // This first call passes no buffer, only to learn the needed size in
                // dwBytesNeeded; its result is ignored.
                UnsafeNativeMethods.QueryServiceConfig2(m_ServiceHandle.Handle, UnsafeNativeMethods.SERVICE_CONFIG_FAILURE_ACTIONS, IntPtr.Zero, 0, out dwBytesNeeded);
                if (dwBytesNeeded <= 0)
                {
                    return null;
                }
                ptrBuf = AllocateMemory((int)dwBytesNeeded);
                if (ptrBuf == IntPtr.Zero)
                {
                    return null;
                }
                if (!UnsafeNativeMethods.QueryServiceConfig2(m_ServiceHandle.Handle, UnsafeNativeMethods.SERVICE_CONFIG_FAILURE_ACTIONS, ptrBuf, dwBytesNeeded, out dwBytesNeeded))
                {
                    return null;
                }
                // lpsaActions points inside ptrBuf, so the actions must be read before the finally
                // block frees it.
                UnsafeNativeMethods.SERVICE_FAILURE_ACTIONS sfa = Marshal.PtrToStructure<UnsafeNativeMethods.SERVICE_FAILURE_ACTIONS>(ptrBuf);
                RecoverAction[] actions = new RecoverAction[sfa.cActions];
                // Eight bytes is the size of one SC_ACTION. Only the type at the start of each
                // entry is read and the delay is skipped, so three actions are read at offsets 0,
                // 8 and 16.
                int stepSize = 8;
                int start = 0; // byte position where the actions actually start
                for (int index = 0; index < sfa.cActions; index++)
                {
                    actions[index] = (RecoverAction)Marshal.ReadInt32(sfa.lpsaActions, start);
                    start += stepSize;
                }
                return actions;
            }
            finally
            {
                // Also runs on the early returns, where ptrBuf can still be zero, which
                // FreeHGlobal ignores.
                Marshal.FreeHGlobal(ptrBuf);
            }
        }

        private IntPtr AllocateMemory(int byteCount)
        {
            return Marshal.AllocHGlobal(byteCount);
        }

        /// <summary>
        /// The action text is placed in the message, for example "Access denied when tried to open
        /// the service".
        /// </summary>
        private void LogNativeError([CallerMemberName] string action = "")
        {
            string message = NativeError.GetErrorMessage(Marshal.GetLastWin32Error(), action);
            LogErrorMessage(message);
        }

        private void LogErrorMessage(string errorMessage)
        {
            using (EventLog eventLog = new EventLog("Application"))
            {
                // The service name is the event source; writing under a source that is not yet
                // registered registers it, which requires administrative rights.
                eventLog.Source = m_ServiceName;
                eventLog.WriteEntry(errorMessage, EventLogEntryType.Error);
            }
        }

        private static class NativeError
        {
            private const int ACCESS_DENIED = 5;
            private const int INVALID_HANDLE = 6;
            private const int SERVICE_DATABASE_LOCKED = 1055;
            private const int DATABASE_DOES_NOT_EXIST = 1065;
            private const int SERVICE_DOES_NOT_EXIST = 1060;
            private const int INVALID_NAME = 123;

            /// <summary>
            /// Known error codes get a fixed message, some without the action text; any other code
            /// gives "Failed to" plus the action.
            /// </summary>
            public static string GetErrorMessage(int errorCode, string action)
            {
                switch (errorCode)
                {
                    case ACCESS_DENIED:
                        return "Access denied when tried to " + action;
                    case INVALID_HANDLE:
                        return "Failed to " + action + " as an invalid handle passed in.";
                    case DATABASE_DOES_NOT_EXIST:
                        return "Failed to open ServiceManager. SERVICES_ACTIVE_DATABASE does not exist.";
                    case INVALID_NAME:
                        return "The specified service name is invalid.";
                    case SERVICE_DATABASE_LOCKED:
                        return "ServiceManager database is already locked.";
                    case SERVICE_DOES_NOT_EXIST:
                        return "The specified service does not exist.";
                    default:
                        return "Failed to " + action;
                }
            }
        }


        public void Dispose()
        {
            Dispose(true);
        }

        protected virtual void Dispose(bool disposing)
        {
            // m_Disposed makes repeated calls do nothing.
            if (!m_Disposed)
            {
                DisposeHandles();
                m_Disposed = true;
            }
        }

        private void DisposeHandles()
        {
            // The service handle is closed before the manager handle it was opened from; null or
            // invalid handles are skipped.
            if (m_ServiceHandle != null && !m_ServiceHandle.IsInvalid)
            {
                m_ServiceHandle.Dispose();
            }
            if (m_ServiceManagerHandle == null || m_ServiceManagerHandle.IsInvalid)
            {
                return;
            }
            m_ServiceManagerHandle.Dispose();
        }
    }

    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.Demand, UnmanagedCode = true)]
    [System.Security.Permissions.SecurityPermission(System.Security.Permissions.SecurityAction.InheritanceDemand, UnmanagedCode = true)]
    internal class ServiceSafeHandle : SafeHandle
    {
        /// <summary>
        /// ownsHandle is true, so ReleaseHandle closes the handle on dispose or finalization.
        /// </summary>
        internal ServiceSafeHandle(IntPtr handle) : base(handle, true)
        {
        }

        public IntPtr Handle { get => handle; }

        /// <summary>
        /// OpenSCManager and OpenService return zero on failure, and SafeHandle does not call
        /// ReleaseHandle for an invalid handle.
        /// </summary>
        public override bool IsInvalid => handle == IntPtr.Zero;

        [ReliabilityContract(System.Runtime.ConstrainedExecution.Consistency.WillNotCorruptState, System.Runtime.ConstrainedExecution.Cer.Success)]
        protected override bool ReleaseHandle() =>
            UnsafeNativeMethods.CloseServiceHandle(handle);
    }
}
