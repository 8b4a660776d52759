/*
 * Creates a single-instance named pipe whose security descriptor grants read and write to the
 * current user only, and later tears that pipe down. CreateVCPipe builds an SDDL string from the
 * current user's SID and the process token's primary group SID, which GetPrimaryGroupSIDString
 * reads. It turns that string into a binary descriptor, copies it into unmanaged memory for the
 * native SECURITY_ATTRIBUTES, and frees that memory as soon as CreateNamedPipe returns. The caller
 * owns the returned handle and hands it back to ClosePipe, which flushes, disconnects and closes
 * it only if it is still valid and open.
 */
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using Obrotro.Diagnostics.Tracing;

using Obrotro.RedirectionManager.Native;

namespace Obrotro.RedirectionManager
{
    internal class UnsafeNamedPipe
    {
        const UInt32 PIPE_ACCESS_DUPLEX = 0x00000003;
        const UInt32 FILE_FLAG_OVERLAPPED = 0x40000000;
        const UInt32 PIPE_TYPE_BYTE = 0x00000000;
        const UInt32 PIPE_WAIT = 0x00000000;
        const UInt32 NMPWAIT_WAIT_FOREVER = 0xffffffff;
        const UInt32 TOKEN_QUERY = 0x00000008;
        const UInt32 TOKEN_PRIMARY_GROUP_CLASS = 5;

        const int ERROR_INSUFFICIENT_BUFFER = 122; // (0x7A)

        internal static SafeFileHandle CreateVCPipe(string pipename)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                //Set the ACL as current owner should have Read-Write access over the Pipe
                WindowsIdentity self = WindowsIdentity.GetCurrent();
                // Owner is the user, group is the primary group, and the protected DACL (D:P)
                // holds one allow ACE with no-propagate inheritance that grants generic read and
                // write to the user alone.
                string sddl = "O:" + self.User.ToString() + "G:" + GetPrimaryGroupSIDString() + "D:P(A;NP;GRGW;;;" + self.User.ToString() + ")";
                // The identity is needed only for its SID string, so it is disposed as soon as the
                // SDDL string is built.
                self.Dispose();
                self = null;

                RawSecurityDescriptor rsd = new RawSecurityDescriptor(sddl);
                NativeMethods.SECURITY_ATTRIBUTES sa = new NativeMethods.SECURITY_ATTRIBUTES();
                // The native API checks nLength, so it must be the marshalled size of the
                // structure, not a managed size.
                sa.nLength = Marshal.SizeOf(typeof(NativeMethods.SECURITY_ATTRIBUTES));
                // Zero keeps the pipe handle from being inherited by child processes.
                sa.bInheritHandle = 0;
                byte[] rsdBytes = new byte[rsd.BinaryLength];
                rsd.GetBinaryForm(rsdBytes, 0);
                // SECURITY_ATTRIBUTES holds only a pointer, so the binary descriptor is copied
                // into unmanaged memory that stays fixed during the native call.
                sa.lpSecurityDescriptor = Marshal.AllocHGlobal(rsdBytes.Length);
                Marshal.Copy(rsdBytes, 0, sa.lpSecurityDescriptor, rsdBytes.Length);

                // One instance only, 4096-byte buffers each way, overlapped byte-mode I/O. The
                // handle is returned unchecked; a failed call gives an invalid handle, which
                // ClosePipe skips.
                SafeFileHandle fHandle = NativeMethods.CreateNamedPipe(
                    pipename,
                    PIPE_ACCESS_DUPLEX | FILE_FLAG_OVERLAPPED,
                    PIPE_TYPE_BYTE | PIPE_WAIT,
                    1,    // number of pipe instances
                    4096, // size of outbound buffer - 4K
                    4096, // size of inbound buffer - 4K
                    NMPWAIT_WAIT_FOREVER,
                    sa);

                // The descriptor is only read during CreateNamedPipe, so it is freed right after
                // and the pointer is cleared.
                Marshal.FreeHGlobal(sa.lpSecurityDescriptor);
                sa.lpSecurityDescriptor = IntPtr.Zero;

                return fHandle;
            }
        }

        internal static void ClosePipe(SafeFileHandle fHandle)
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                // A handle from a failed create or an earlier close is skipped, so calling this
                // twice is harmless.
                if ((!fHandle.IsInvalid) && (!fHandle.IsClosed))
                {   // flush any buffers that might exist
                    // Flushing first waits for the client to read pending data;
                    // DisconnectNamedPipe on its own would discard anything still unread.
                    NativeMethods.FlushFileBuffers(fHandle);
                    NativeMethods.DisconnectNamedPipe(fHandle);
                    fHandle.Close();
                }
            }
        }

        /// <summary>
        /// Uses the two-call GetTokenInformation pattern: first a size probe with a null buffer,
        /// then the real call into a buffer of that size. Returns the group SID in string form, or
        /// the empty initial value if any step fails.
        /// </summary>
        private static string GetPrimaryGroupSIDString()
        {
            using (TraceModule<MyTraceModuleInstaller>.TraceEntryExit())
            {
                string sSID = "";
                uint tokeninfo_sz = 0;
                SafeFileHandle retHandle;
                // OpenProcessToken returns nonzero on success; if it fails, no token handle needs
                // closing.
                if (NativeMethods.OpenProcessToken(Process.GetCurrentProcess().Handle, TOKEN_QUERY, out retHandle) != 0)
                {
                    // This call is expected to fail with ERROR_INSUFFICIENT_BUFFER and returns the size of the data buffer needed - in tokeninfo_sz.
                    NativeMethods.GetTokenInformation(retHandle, TOKEN_PRIMARY_GROUP_CLASS, IntPtr.Zero, 0, out tokeninfo_sz);
                    // The probe counts only if it failed with error 122 and reported a nonzero
                    // size; any other outcome is traced and the result stays empty.
                    if ((Marshal.GetLastWin32Error() == ERROR_INSUFFICIENT_BUFFER) && (tokeninfo_sz > 0))
                    {
                        IntPtr ptrToken = Marshal.AllocHGlobal((int)tokeninfo_sz);
                        if (ptrToken != IntPtr.Zero)
                        {
                            if (NativeMethods.GetTokenInformation(retHandle, TOKEN_PRIMARY_GROUP_CLASS, ptrToken, tokeninfo_sz, out tokeninfo_sz) != 0)
                            { // got the buffer size now, the second call to GetTokenInformation should succeed
                                TraceModule<MyTraceModuleInstaller>.TraceInformation("UnsafeNamedPipe::GetPrimaryGroupSIDString : GetTokenInformation Succeeded {0} ", tokeninfo_sz);
                                // PrimaryGroup points at a SID inside the same unmanaged buffer,
                                // so the SecurityIdentifier must be built before the buffer is
                                // freed below.
                                TOKEN_PRIMARY_GROUP primaryGroup = (TOKEN_PRIMARY_GROUP)Marshal.PtrToStructure(ptrToken, typeof(TOKEN_PRIMARY_GROUP));
                                SecurityIdentifier sid = new SecurityIdentifier(primaryGroup.PrimaryGroup);
                                sSID = sid.ToString();
                                TraceModule<MyTraceModuleInstaller>.TraceInformation("UnsafeNamedPipe::GetPrimaryGroupSIDString : Received Sid {0}", sSID);
                            }
                            Marshal.FreeHGlobal(ptrToken);
                        }
                    }
                    else
                    {
                        TraceModule<MyTraceModuleInstaller>.TraceInformation("UnsafeNamedPipe::GetTokenInformation failed with Error code : {0}", Marshal.GetLastWin32Error());
                    }
                    // The token handle is closed on every path that opened it, whether or not the
                    // SID was read.
                    retHandle.Close();
                }
                return sSID;
            }
        }

        /// <summary>
        /// Mirrors the native layout: one pointer to a SID that lives in the buffer
        /// GetTokenInformation filled.
        /// </summary>
        public struct TOKEN_PRIMARY_GROUP
        {
            public IntPtr PrimaryGroup;
        }
    }
}
