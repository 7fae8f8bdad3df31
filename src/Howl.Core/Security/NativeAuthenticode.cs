/*
 * Reads the Authenticode signatures of a file through WinVerifyTrust and, for each one, reports
 * the result code, a SHA-256 of the signer's public key, whether the signer certificate lists OID
 * 1.3.6.1.5.5.7.3.3, whether its countersignature passed the checks, and two digest algorithm
 * OIDs. Inspect first asks for the number of secondary signatures, then calls Verify once per
 * signature index on the same native buffers. RunWorker, AwaitWorkerRequest and
 * StartWorkerDeadline let this run as a separate worker that answers one request line with JSON on
 * standard output.
 */
using System;
using System.Collections.Generic;
using System.Formats.Asn1;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;

namespace Howl.Core;

public static class NativeAuthenticode
{
    /// <summary>
    /// Requires all six conditions at once. Example: type 16, error 0, one certificate, chain error
    /// 0, policy checked with error 0 gives true; the same inputs with zero certificates give
    /// false.
    /// </summary>
    internal static bool TimestampAccepted(uint type, uint error, uint certificates, uint chainError,
        bool policyChecked, uint policyError)
        => (type & 16) != 0 && error == 0 && certificates > 0 && chainError == 0 && policyChecked && policyError == 0;

    public static IDisposable StartWorkerDeadline() => StartWorkerDeadline(TimeSpan.FromSeconds(25));

    internal static IDisposable StartWorkerDeadline(TimeSpan deadline)
    {
        // Only deadlines in the range (0, 25 s] are allowed.
        if (deadline <= TimeSpan.Zero || deadline > TimeSpan.FromSeconds(25)) throw new ArgumentOutOfRangeException(nameof(deadline));
        // The timer fires once, since its period is infinite, and calls TerminateProcess with exit
        // code 121. Disposing the returned timer before then cancels it.
        return new Timer(_ => TerminateProcess(new IntPtr(-1), 121), null, deadline, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// True only when the first line read matches exactly; end of input yields null and therefore
    /// false.
    /// </summary>
    public static bool AwaitWorkerRequest() => Console.In.ReadLine() == "HOWL-TRUST-VERIFY-1";

    public static int RunWorker(string path)
    {
        try
        {
            // Serialization finishes before anything is written, so a failure in Inspect or
            // serialization returns 1 with no output.
            Console.Write(JsonSerializer.Serialize(Inspect(path)));
            return 0;
        }
        catch { return 1; }
    }

    private static readonly Guid Action = new("00AAC56B-CD44-11D0-8CC2-00C04FC295EE");

    internal static IReadOnlyList<NativeSignature> Inspect(string path)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        // The handle stays open until the method returns, so the raw handle placed in FileInfo
        // remains valid across every Verify call. FileShare.Read keeps other openers from writing
        // meanwhile.
        using var handle = File.OpenHandle(path, FileMode.Open, FileAccess.Read, FileShare.Read);
        var pathPointer = Marshal.StringToHGlobalUni(Path.GetFullPath(path));
        var filePointer = Marshal.AllocHGlobal(Marshal.SizeOf<FileInfo>());
        var settingsPointer = Marshal.AllocHGlobal(Marshal.SizeOf<SignatureSettings>());
        try
        {
            Marshal.StructureToPtr(new FileInfo
            {
                Size = (uint)Marshal.SizeOf<FileInfo>(), Name = pathPointer, Handle = handle.DangerousGetHandle(),
            }, filePointer, false);
            // This pass is used only for the secondary signature count it reports.
            var first = Verify(0, 2, filePointer, settingsPointer);
            // Caps the loop below at 16 signatures.
            if (first.Secondary > 15) throw new InvalidDataException();
            var results = new List<NativeSignature>();
            // Inclusive bound: a SecondaryCount of 2 verifies indexes 0, 1 and 2, producing three
            // results.
            for (uint index = 0; index <= first.Secondary; index++) results.Add(Verify(index, 1, filePointer, settingsPointer).Result);
            return results.AsReadOnly();
        }
        finally
        {
            Marshal.FreeHGlobal(settingsPointer);
            Marshal.FreeHGlobal(filePointer);
            Marshal.FreeHGlobal(pathPointer);
        }
    }

    private static (NativeSignature Result, uint Secondary) Verify(uint index, uint flags, IntPtr file, IntPtr settingsPointer)
    {
        // Rewrites the shared settings buffer on every call, so the values read back after
        // verification belong to this index.
        Marshal.StructureToPtr(new SignatureSettings { Size = (uint)Marshal.SizeOf<SignatureSettings>(), Index = index, Flags = flags }, settingsPointer, false);
        var data = new TrustData
        {
            Size = (uint)Marshal.SizeOf<TrustData>(), UiChoice = 2, RevocationChecks = 1, UnionChoice = 1,
            File = file, StateAction = 1, ProviderFlags = 0x2000 | 0x80, SignatureSettings = settingsPointer,
        };
        var action = Action;
        try
        {
            var result = WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            var settings = Marshal.PtrToStructure<SignatureSettings>(settingsPointer);
            string? publicKeySha256 = null;
            string? digestAlgorithm = null, fileAlgorithm = null;
            bool ekuMatch = false, acceptedTimestamp = false;
            // Signer details are read only when the call returned 0, a state handle exists, and
            // (when flags has bit 1) the verified index equals the one requested. The primary
            // signer must also report no error, must not have bit 16 set in its type, and must
            // have at least one certificate. Otherwise the result carries just the return code,
            // with null and false details.
            if (result == 0 && data.State != IntPtr.Zero && ((flags & 1) == 0 || settings.VerifiedIndex == index) &&
                WTHelperProvDataFromStateData(data.State) is { } provider && provider != IntPtr.Zero &&
                WTHelperGetProvSignerFromChain(provider, 0, false, 0) is { } signer && signer != IntPtr.Zero &&
                Marshal.PtrToStructure<ProviderSigner>(signer) is { Error: 0 } primarySigner &&
                (primarySigner.Type & 16) == 0 && primarySigner.CertificateCount > 0)
            {
                if (primarySigner.Signer != IntPtr.Zero)
                    digestAlgorithm = Marshal.PtrToStringAnsi(Marshal.PtrToStructure<SignerInfoHead>(primarySigner.Signer).HashAlgorithm.Oid);
                fileAlgorithm = ReadFileDigestOid(provider);
                if (WTHelperGetProvCertFromChain(signer, 0) is { } certificateElement && certificateElement != IntPtr.Zero)
                {
                    var certificateHead = Marshal.PtrToStructure<ProviderCertificateHead>(certificateElement);
                    var certificate = Marshal.PtrToStructure<CertificateContext>(certificateHead.Certificate);
                    // Lengths outside (0, 64 KiB] are skipped, which leaves the key hash null and
                    // ekuMatch false.
                    if (certificate.EncodedLength is > 0 and <= 65536)
                    {
                        var encoded = new byte[checked((int)certificate.EncodedLength)];
                        Marshal.Copy(certificate.Encoded, encoded, 0, encoded.Length);
                        using var certificateObject = X509CertificateLoader.LoadCertificate(encoded);
                        using AsymmetricAlgorithm? key = (AsymmetricAlgorithm?)certificateObject.GetRSAPublicKey()
                            ?? (AsymmetricAlgorithm?)certificateObject.GetECDsaPublicKey() ?? certificateObject.GetDSAPublicKey();
                        // Tries RSA, then ECDsa, then DSA. The hash covers the exported
                        // SubjectPublicKeyInfo and is written as uppercase hex.
                        if (key is not null) publicKeySha256 = Convert.ToHexString(SHA256.HashData(key.ExportSubjectPublicKeyInfo()));
                        ekuMatch = certificateObject.Extensions.OfType<X509EnhancedKeyUsageExtension>().Any(extension =>
                            extension.EnhancedKeyUsages.Cast<Oid>().Any(oid => oid.Value == "1.3.6.1.5.5.7.3.3"));
                    }
                }
                // Unlike the primary signer, the countersigner's type must have bit 16 set, which
                // TimestampAccepted checks.
                if (primarySigner.CounterSignerCount > 0 &&
                    WTHelperGetProvSignerFromChain(provider, 0, true, 0) is { } counterSigner && counterSigner != IntPtr.Zero &&
                    Marshal.PtrToStructure<ProviderSigner>(counterSigner) is var counter)
                {
                    var policy = new ChainPolicyParameters { Size = (uint)Marshal.SizeOf<ChainPolicyParameters>() };
                    var policyStatus = new ChainPolicyStatus { Size = (uint)Marshal.SizeOf<ChainPolicyStatus>() };
                    var policyChecked = counter.Chain != IntPtr.Zero && CertVerifyCertificateChainPolicy(new IntPtr(3), counter.Chain, ref policy, ref policyStatus);
                    // Reads the 32-bit value at byte offset 4 of the chain; when there is no
                    // chain, uint.MaxValue guarantees TimestampAccepted rejects it.
                    var chainStatus = counter.Chain == IntPtr.Zero ? uint.MaxValue : (uint)Marshal.ReadInt32(counter.Chain, 4);
                    acceptedTimestamp = TimestampAccepted(counter.Type, counter.Error, counter.CertificateCount, chainStatus,
                        policyChecked, policyStatus.Error);
                }
            }
            return (new NativeSignature(result, publicKeySha256, ekuMatch, acceptedTimestamp, digestAlgorithm, fileAlgorithm), settings.SecondaryCount);
        }
        finally
        {
            // Runs even when reading the signer throws, so every state handle produced by a
            // verification is passed back to WinVerifyTrust with StateAction 2.
            if (data.State != IntPtr.Zero)
            {
                data.StateAction = 2;
                WinVerifyTrust(new IntPtr(-1), ref action, ref data);
            }
        }
    }

    private static string? ReadFileDigestOid(IntPtr provider)
    {
        var data = Marshal.PtrToStructure<ProviderDataHead>(provider);
        if (data.Message == IntPtr.Zero) return null;
        uint length = 0;
        // Uses two calls, the first to learn the size. A size of zero or above 1 MiB gives null.
        if (!CryptMsgGetParam(data.Message, 2, 0, null, ref length) || length > 1048576 || length == 0) return null;
        var bytes = new byte[length];
        if (!CryptMsgGetParam(data.Message, 2, 0, bytes, ref length)) return null;
        var outer = new AsnReader(bytes.AsMemory(0, checked((int)length)), AsnEncodingRules.DER).ReadSequence();
        outer.ReadEncodedValue(); // indirect-data attribute; the file digest algorithm follows.
        // Malformed DER throws AsnContentException; that exception is not caught here, so it ends
        // Inspect and makes RunWorker return 1.
        return outer.ReadSequence().ReadSequence().ReadObjectIdentifier();
    }

    [DllImport("crypt32.dll", SetLastError = true)] private static extern bool CryptMsgGetParam(IntPtr message,
        uint kind, uint index, byte[]? data, ref uint length);

    /// <summary>
    /// These sequential layouts are read and written by Marshal, so field order and types fix the
    /// offsets. A struct whose name ends in Head declares only leading fields, and only those
    /// fields may be read from it.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct ChainPolicyParameters
    { public uint Size, Flags; public IntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct ChainPolicyStatus
    { public uint Size, Error; public int ChainIndex, ElementIndex; public IntPtr Extra; }
    [StructLayout(LayoutKind.Sequential)] private struct CertificateContext
    { public uint Encoding; public IntPtr Encoded; public uint EncodedLength; public IntPtr Info, Store; }
    [StructLayout(LayoutKind.Sequential)] private struct ProviderCertificateHead
    { public uint Size; public IntPtr Certificate; }
    [StructLayout(LayoutKind.Sequential)] private struct Blob { public uint Length; public IntPtr Data; }
    [StructLayout(LayoutKind.Sequential)] private struct Algorithm
    { public IntPtr Oid; public Blob Parameters; }
    [StructLayout(LayoutKind.Sequential)] private struct SignerInfoHead
    { public uint Version; public Blob Issuer, Serial; public Algorithm HashAlgorithm; }
    [StructLayout(LayoutKind.Sequential)] private struct ProviderDataHead
    { public uint Size; public IntPtr TrustData; public int OpenedFile;
      public IntPtr Parent, Action, Provider; public uint Error, RegistrySecurity, RegistryPolicy;
      public IntPtr Functions; public uint StepCount; public IntPtr StepErrors; public uint StoreCount;
      public IntPtr Stores; public uint Encoding; public IntPtr Message; }
    [StructLayout(LayoutKind.Sequential)] private struct ProviderSigner
    {
        public uint Size; public System.Runtime.InteropServices.ComTypes.FILETIME VerifyAsOf;
        public uint CertificateCount; public IntPtr Certificates; public uint Type; public IntPtr Signer;
        public uint Error, CounterSignerCount; public IntPtr CounterSigners, Chain;
    }

    /// <summary>
    /// Index and Flags are inputs; SecondaryCount and VerifiedIndex are read back after each call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)] private struct SignatureSettings
    { public uint Size, Index, Flags, SecondaryCount, VerifiedIndex; public IntPtr CryptoPolicy; }

    [StructLayout(LayoutKind.Sequential)] private struct FileInfo
    { public uint Size; public IntPtr Name, Handle, Subject; }

    [StructLayout(LayoutKind.Sequential)] private struct TrustData
    {
        public uint Size; public IntPtr PolicyCallback, SipClient; public uint UiChoice,
            RevocationChecks, UnionChoice; public IntPtr File; public uint StateAction;
        public IntPtr State, Url; public uint ProviderFlags, UiContext; public IntPtr SignatureSettings;
    }

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern uint WinVerifyTrust(IntPtr hwnd, ref Guid action, ref TrustData data);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperProvDataFromStateData(IntPtr state);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvSignerFromChain(IntPtr data, uint index,
        [MarshalAs(UnmanagedType.Bool)] bool counter, uint counterIndex);

    [DllImport("wintrust.dll", ExactSpelling = true)]
    private static extern IntPtr WTHelperGetProvCertFromChain(IntPtr signer, uint index);

    [DllImport("crypt32.dll", SetLastError = true)] private static extern bool CertVerifyCertificateChainPolicy(
        IntPtr policy, IntPtr chain, ref ChainPolicyParameters parameters, ref ChainPolicyStatus status);
    [DllImport("kernel32.dll")] private static extern bool TerminateProcess(IntPtr process, uint exitCode);
}
