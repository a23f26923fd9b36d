/*
 * Checks that a file has a valid Authenticode signature through WinVerifyTrust, and that the
 * signing certificate's subject carries exactly the expected O= organization. IsSignedBy calls
 * Verify first and reads the certificate only when the result is 0; any exception turns into false
 * with an explanatory detail. Verify marshals the file-info and trust-data structures into
 * unmanaged memory, calls wintrust.dll, and frees that memory in finally.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace ElraTro.WebSetup.Services
{
    /// <summary>
    /// Publisher check: the wintrust (WinVerifyTrust) signature check must pass and the
    /// publisher must be the expected organization (certificate Subject O=...).
    /// </summary>
    internal static class Trust
    {
        /// <summary>Authenticode check + expected organization.</summary>
        public static bool IsSignedBy(string file, string organization, out string detail)
        {
            try
            {
                var result = Verify(file);
                if (result != 0)
                {
                    detail = string.Format("signature check failed (0x{0:X8})", result);
                    return false;
                }
                // Reads the signer's certificate from the file's embedded signature.
                var cert = new X509Certificate2(
                    X509Certificate.CreateFromSignedFile(file));
                var subject = cert.Subject;
                // The organization must be the whole O= field of the subject, case-insensitively.
                var ok = cert.SubjectName.Decode(X500DistinguishedNameFlags.UseNewLines)
                    .Split('\n').Any(field => string.Equals(field.Trim(), "O=" + organization, StringComparison.OrdinalIgnoreCase));
                detail = ok ? "signed by " + organization : "signed by an unexpected publisher: " + subject;
                return ok;
            }
            catch (Exception ex)
            {
                detail = "no valid digital signature (" + ex.Message + ")";
                return false;
            }
        }

        private static uint Verify(string file)
        {
            // This GUID is passed to WinVerifyTrust as the action identifier.
            var guid = GenericVerifyV2;
            var info = new WintrustFileInfo
            {
                cbStruct = (uint)Marshal.SizeOf(typeof(WintrustFileInfo)),
                pcwszFilePath = file,
            };
            // The file-info block is allocated first because the trust data points to it through
            // pFile.
            var infoPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustFileInfo)));
            IntPtr dataPtr = IntPtr.Zero;
            try
            {
                Marshal.StructureToPtr(info, infoPtr, false);
                var data = new WintrustData
                {
                    cbStruct = (uint)Marshal.SizeOf(typeof(WintrustData)),
                    dwUIChoice = 2,             // WTD_UI_NONE
                    fdwRevocationChecks = 0,    // WTD_REVOKE_NONE
                    dwUnionChoice = 1,          // WTD_CHOICE_FILE
                    pFile = infoPtr,
                    dwStateAction = 0,          // WTD_STATEACTION_IGNORE
                    dwProvFlags = 0x10,         // WTD_CACHE_ONLY_URL_RETRIEVAL
                };
                dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WintrustData)));
                Marshal.StructureToPtr(data, dataPtr, false);
                // A zero window handle means no UI owner; a return value of 0 is the only one
                // IsSignedBy accepts.
                return WinVerifyTrust(IntPtr.Zero, guid, dataPtr);
            }
            finally
            {
                if (dataPtr != IntPtr.Zero) Marshal.FreeHGlobal(dataPtr);
                // DestroyStructure frees the marshalled path string inside the block before the
                // block itself is freed.
                Marshal.DestroyStructure(infoPtr, typeof(WintrustFileInfo));
                Marshal.FreeHGlobal(infoPtr);
            }
        }

        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        [DllImport("wintrust.dll", ExactSpelling = true, SetLastError = false, CharSet = CharSet.Unicode)]
        private static extern uint WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid pgActionID, IntPtr pWVTData);

        /// <summary>
        /// Sequential layout in this exact field order is needed, because WinVerifyTrust reads this
        /// block by field offsets and cbStruct.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustData
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        /// <summary>
        /// Also sent to native code: the path is marshalled as a wide string, and the handle and
        /// subject fields stay zero.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct WintrustFileInfo
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }
    }
}
