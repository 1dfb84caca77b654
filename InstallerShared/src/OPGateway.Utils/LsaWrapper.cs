/*
 * Reads and grants LSA account rights by calling advapi32 directly. Each public method opens a
 * local policy handle with only the access it needs, converts the account name to a binary SID and
 * closes the handle in finally. Nonzero NTSTATUS results are turned into Win32 error codes and
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace Galbemex.Services.OPGateway.Utils
{
    /// <summary>
    /// Account rights through the LSA policy (advapi32). Failures throw Win32Exception; where
    /// there is no advapi32 (Mono on Unix) the call throws DllNotFoundException.
    /// </summary>
    public static class LsaWrapper
    {
        /// <summary>
        /// Access masks for LsaOpenPolicy: lookups plus view for reading rights, lookups plus
        /// account creation for adding them.
        /// </summary>
        private const int POLICY_LOOKUP_NAMES = 0x800;
        private const int POLICY_CREATE_ACCOUNT = 0x10;
        private const int POLICY_VIEW_LOCAL_INFORMATION = 0x1;
        /// <summary>
        /// The status returned when the account has no rights entry at all, which GetRights treats
        /// as an empty list.
        /// </summary>
        private const uint STATUS_OBJECT_NAME_NOT_FOUND = 0xC0000034;

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_UNICODE_STRING
        {
            public ushort Length;
            public ushort MaximumLength;
            public IntPtr Buffer;
        }

        [StructLayout(LayoutKind.Sequential)]
        private struct LSA_OBJECT_ATTRIBUTES
        {
            public int Length;
            public IntPtr RootDirectory;
            public IntPtr ObjectName;
            public int Attributes;
            public IntPtr SecurityDescriptor;
            public IntPtr SecurityQualityOfService;
        }

        [DllImport("advapi32.dll")]
        private static extern uint LsaOpenPolicy(IntPtr systemName, ref LSA_OBJECT_ATTRIBUTES objectAttributes, int desiredAccess, out IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaEnumerateAccountRights(IntPtr policyHandle, byte[] accountSid, out IntPtr userRights, out uint countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaAddAccountRights(IntPtr policyHandle, byte[] accountSid, LSA_UNICODE_STRING[] userRights, uint countOfRights);

        [DllImport("advapi32.dll")]
        private static extern uint LsaClose(IntPtr policyHandle);

        [DllImport("advapi32.dll")]
        private static extern uint LsaFreeMemory(IntPtr buffer);

        [DllImport("advapi32.dll")]
        private static extern int LsaNtStatusToWinError(uint status);

        /// <summary>
        /// The rights held by the account; none when the account has no rights entry.
        /// </summary>
        public static IList<string> GetRights(string accountName)
        {
            var rights = new List<string>();
            var policy = OpenPolicy(POLICY_LOOKUP_NAMES | POLICY_VIEW_LOCAL_INFORMATION);
            try
            {
                // On success, buffer points to an array of count LSA_UNICODE_STRING structs
                // allocated by LSA.
                var status = LsaEnumerateAccountRights(policy, GetSid(accountName), out var buffer, out var count);
                if (status == STATUS_OBJECT_NAME_NOT_FOUND)
                {
                    return rights;
                }
                Check(status);
                var size = Marshal.SizeOf(typeof(LSA_UNICODE_STRING));
                // Each entry is read at buffer + i × struct size, which is 16 bytes per entry in a
                // 64-bit process. Length is in bytes, so halving it gives the character count,
                // since the strings need not be null-terminated.
                for (var i = 0; i < count; i++)
                {
                    var right = (LSA_UNICODE_STRING)Marshal.PtrToStructure(new IntPtr(buffer.ToInt64() + i * size), typeof(LSA_UNICODE_STRING));
                    rights.Add(Marshal.PtrToStringUni(right.Buffer, right.Length / 2));
                }
                // Freed only after the loop, while the entries still point into this buffer.
                LsaFreeMemory(buffer);
                return rights;
            }
            finally
            {
                LsaClose(policy);
            }
        }

        public static void SetRight(string accountName, string privilegeName)
        {
            var policy = OpenPolicy(POLICY_LOOKUP_NAMES | POLICY_CREATE_ACCOUNT);
            var buffer = Marshal.StringToHGlobalUni(privilegeName);
            try
            {
                // Length excludes the terminator and MaximumLength includes it. For
                // "SeServiceLogonRight" (19 chars) they are 38 and 40.
                var right = new LSA_UNICODE_STRING { Buffer = buffer, Length = (ushort)(privilegeName.Length * 2), MaximumLength = (ushort)((privilegeName.Length + 1) * 2) };
                Check(LsaAddAccountRights(policy, GetSid(accountName), new[] { right }, 1));
            }
            finally
            {
                // The unmanaged copy and the policy handle are both released even when the add or
                // the SID lookup throws.
                Marshal.FreeHGlobal(buffer);
                LsaClose(policy);
            }
        }

        private static IntPtr OpenPolicy(int access)
        {
            var attributes = new LSA_OBJECT_ATTRIBUTES { Length = Marshal.SizeOf(typeof(LSA_OBJECT_ATTRIBUTES)) };
            // A zero system name opens the local machine's policy.
            Check(LsaOpenPolicy(IntPtr.Zero, ref attributes, access, out var policy));
            return policy;
        }

        private static byte[] GetSid(string accountName)
        {
            // Translate throws IdentityNotMappedException for an account name that does not
            // resolve.
            var sid = (SecurityIdentifier)new NTAccount(accountName).Translate(typeof(SecurityIdentifier));
            var bytes = new byte[sid.BinaryLength];
            sid.GetBinaryForm(bytes, 0);
            return bytes;
        }

        private static void Check(uint status)
        {
            if (status != 0)
            {
                // LsaNtStatusToWinError maps the NTSTATUS to a Win32 code, so the exception
                // message is a readable system message.
                throw new Win32Exception(LsaNtStatusToWinError(status));
            }
        }
    }
}
