/*
 * Checks a downloaded file's Authenticode signature in two stages. First, WinVerifyTrust, called
 * through P/Invoke, decides whether the file is signed and trusted. Only when it returns zero is
 * the signer certificate read and its simple name compared with the expected publisher.
 * WinVerifyTrustFile builds the native file-info and trust-data blocks in unmanaged memory, links
 * the second to the first, makes the call with no UI and frees all three buffers afterwards.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;

namespace QuaneTia.Core.Updates;

/// <summary>
/// Yüklənmiş quraşdırıcının Authenticode imzası <c>WinVerifyTrust</c> ilə yoxlanılır:
/// fayl imzalanmış və etibarlı olmalı, imzalayan sertifikatın SimpleName-i isə
/// gözlənilən naşirə bərabər olmalıdır.
/// </summary>
public static class AuthenticodeVerifier
{
    public static AuthenticodeResult Check(string filePath, string expectedPublisher)
    {
        var trust = WinVerifyTrustFile(filePath);
        // A missing signature maps to NotSigned, and any other nonzero code maps to Untrusted.
        if (trust == TrustENoSignature)
            return AuthenticodeResult.NotSigned;
        if (trust != 0)
            return AuthenticodeResult.Untrusted;

        try
        {
            // CreateFromSignedFile extracts the signer certificate, and if it throws a
            // CryptographicException the result is NotSigned.
            using var cert = new X509Certificate2(X509Certificate.CreateFromSignedFile(filePath));
            var publisher = cert.GetNameInfo(X509NameType.SimpleName, forIssuer: false);
            // The comparison is ordinal, so case and spacing must match the expected name exactly.
            return string.Equals(publisher, expectedPublisher, StringComparison.Ordinal)
                ? AuthenticodeResult.Trusted
                : AuthenticodeResult.WrongPublisher;
        }
        catch (System.Security.Cryptography.CryptographicException)
        {
            return AuthenticodeResult.NotSigned;
        }
    }

    // WinTrust WINTRUST_ACTION_GENERIC_VERIFY_V2 — Authenticode yoxlama üsulu.
    private static readonly Guid GenericVerifyV2 = new("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

    private static int WinVerifyTrustFile(string filePath)
    {
        var pathPtr = Marshal.StringToCoTaskMemUni(filePath);
        var fileInfo = new WintrustFileInfo
        {
            CbStruct = (uint)Marshal.SizeOf<WintrustFileInfo>(),
            PcwszFilePath = pathPtr
        };
        // Both structs live in HGlobal memory because the trust data stores fileInfoPtr as a raw
        // pointer, so that buffer must stay allocated until WinVerifyTrust returns.
        var fileInfoPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustFileInfo>());
        var dataPtr = Marshal.AllocHGlobal(Marshal.SizeOf<WintrustData>());
        try
        {
            Marshal.StructureToPtr(fileInfo, fileInfoPtr, false);
            Marshal.StructureToPtr(new WintrustData
            {
                CbStruct = (uint)Marshal.SizeOf<WintrustData>(),
                DwUiChoice = WtdUiNone,
                FdwRevocationChecks = WtdRevokeNone,
                DwUnionChoice = WtdChoiceFile,
                PFile = fileInfoPtr,
                DwStateAction = WtdStateActionIgnore
            }, dataPtr, false);
            var action = GenericVerifyV2;
            // A window handle of -1 tells WinVerifyTrust that there is no interactive user.
            return WinVerifyTrust(new IntPtr(-1), ref action, dataPtr);
        }
        finally
        {
            // The finally block frees the buffers even if marshalling or the call throws.
            Marshal.FreeHGlobal(dataPtr);
            Marshal.FreeHGlobal(fileInfoPtr);
            Marshal.FreeCoTaskMem(pathPtr);
        }
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern int WinVerifyTrust(IntPtr hwnd, ref Guid pgActionId, IntPtr pWvtData);

    // HRESULT 0x800B0100 (TRUST_E_NOSIGNATURE) — Authenticode imzası yoxdur.
    private const int TrustENoSignature = unchecked((int)0x800B0100);

    private const uint WtdUiNone = 2;
    private const uint WtdRevokeNone = 0;
    private const uint WtdChoiceFile = 1;
    private const uint WtdStateActionIgnore = 0;

    /// <summary>
    /// Sequential layout keeps the field order of the native struct, and HFile and PgKnownSubject
    /// stay zero so that only the path identifies the file.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustFileInfo
    {
        public uint CbStruct;
        public IntPtr PcwszFilePath;
        public IntPtr HFile;
        public IntPtr PgKnownSubject;
    }

    /// <summary>
    /// CbStruct carries the marshalled size, from which the API judges which struct fields are
    /// present.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct WintrustData
    {
        public uint CbStruct;
        public IntPtr PPolicyCallbackData;
        public IntPtr PSipClientData;
        public uint DwUiChoice;
        public uint FdwRevocationChecks;
        public uint DwUnionChoice;
        public IntPtr PFile;
        public uint DwStateAction;
        public IntPtr HWvtStateData;
        public IntPtr PwszUrlReference;
        public uint DwProvFlags;
        public uint DwUiContext;
        public IntPtr PSignatureSettings;
    }
}
