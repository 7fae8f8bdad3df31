/*
 * Downloads an update installer into a protected staging directory and verifies it there before
 * returning it. The service must be running as LocalSystem. PrepareAsync checks the platform and
 * identity. PrepareCoreAsync then lets only one preparation run at a time, asks again for the
 * current offer, and streams the download into a new Stage. While OpenReady holds the directory
 * chain and a read handle, it checks size, hash, version resource and signature.
 * ProtectedUpdateStorage places each stage under the common application data folder with a
 * protected ACL and opens every directory on the path before checking it. PublisherTrustPolicy
 * reduces native signature results to one verdict based on pinned signer keys.
 */
using System.Diagnostics;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;

namespace Howl.Core;

public static class ProtectedUpdatePreparation
{
    /// <summary>
    /// Holds 0 when idle and 1 while a preparation runs. CompareExchange sets it and the finally
    /// clears it, so an overlapping call fails with Busy instead of waiting.
    /// </summary>
    private static int _preparing;

    public static Task<PreparedUpdate> PrepareAsync(string version, CancellationToken ct = default) =>
        PrepareAsync(version, null, ct);

    /// <summary>
    /// This method is not async, so the platform, identity and EnsureReady failures are thrown
    /// straight to the caller rather than through the returned task.
    /// </summary>
    public static Task<PreparedUpdate> PrepareAsync(
        string version,
        IProgress<UpdatePreparationProgress>? progress,
        CancellationToken ct = default)
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException();
        using var id = WindowsIdentity.GetCurrent();
        if (id.User?.IsWellKnown(WellKnownSidType.LocalSystemSid) != true)
            throw new UnauthorizedAccessException("Howl: обновление подготавливает установленная служба.");
        UpdatePublisherVerification.EnsureReady();
        return PrepareCoreAsync(version, new UpdateChecker(), ProtectedUpdateStorage.Create,
            VerifyProduct, UpdatePublisherVerification.VerifyAsync, ct, progress);
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    internal static async Task<PreparedUpdate> PrepareCoreAsync(
        string version, UpdateChecker checker, Func<ProtectedUpdateStorage.Stage> create,
        Action<string, string> verifyProduct, Func<string, CancellationToken, Task> verifySignature,
        CancellationToken ct = default, IProgress<UpdatePreparationProgress>? progress = null)
    {
        // This check runs before the busy flag is taken. A version that does not parse, or that
        // IsNewer does not rank above CurrentVersion, fails with Manifest without blocking other
        // callers.
        if (UpdateChecker.ParseVersion(version) is null || !UpdateChecker.IsNewer(version, UpdateChecker.CurrentVersion))
            throw new UpdatePreparationException(UpdateFailureCode.Manifest);
        if (Interlocked.CompareExchange(ref _preparing, 1, 0) != 0)
            throw new UpdatePreparationException(UpdateFailureCode.Busy);
        try
        {
            ct.ThrowIfCancellationRequested();
            progress?.Report(new UpdatePreparationProgress(version, UpdatePreparationStage.Checking, 0, 0));
            var info = await checker.CheckAsync(ct);
            // The fresh offer must name exactly the requested version under ordinal comparison. A
            // null offer or a different version is logged and rejected as OfferChanged.
            if (info is null || !string.Equals(info.Version, version, StringComparison.Ordinal))
            {
                AppEventLog.Log("обновление", $"requested={UpdateProgressValidation.SafeVersion(version)}; available={UpdateProgressValidation.SafeVersion(info?.Version)}; result=OfferChanged");
                throw new UpdatePreparationException(UpdateFailureCode.OfferChanged);
            }
            // The stage is disposed when the method leaves. Unless Retain ran first, its Dispose
            // deletes the directory, so any exception or cancellation below removes the partial
            // download.
            using var stage = create();
            // The write stream is closed before verification, so OpenReady hashes the finished
            // content.
            using (var output = stage.CreateFile())
                await checker.DownloadIntoAsync(info, output, ct, progress);
            progress?.Report(new UpdatePreparationProgress(version, UpdatePreparationStage.Verifying, info.Size, info.Size));
            // Size and hash come from the offer, not from the file. OpenReady compares the file on
            // disk against them.
            var result = new PreparedUpdate(stage.FilePath, info.Version, info.Size, info.Sha256);
            // Both verifiers run while the lease keeps the directory chain and a read-only-sharing
            // handle open on the file they inspect.
            using (stage.OpenReady(result))
            {
                verifyProduct(result.Path, result.Version);
                await verifySignature(result.Path, ct);
            }
            // Cancellation is checked on both sides of the Ready report. Once Retain has run, the
            // directory survives and belongs to the caller.
            ct.ThrowIfCancellationRequested();
            progress?.Report(new UpdatePreparationProgress(version, UpdatePreparationStage.Ready, info.Size, info.Size));
            ct.ThrowIfCancellationRequested();
            stage.Retain();
            return result;
        }
        finally { Volatile.Write(ref _preparing, 0); }
    }

    internal static void VerifyProduct(string path, string version)
    {
        var info = FileVersionInfo.GetVersionInfo(path);
        if (!string.Equals(info.ProductName?.Trim(), "Howl", StringComparison.Ordinal) ||
            !string.Equals(info.ProductVersion?.Trim(), version, StringComparison.Ordinal))
            throw new InvalidOperationException(Loc.T("err_update_protected"));
    }

    internal static Task VerifyPublisherAsync(string path, CancellationToken ct) =>
        RequirePublisherAsync(path, new AuthenticodeVerifier(), PublisherTrustPolicy.Current, ct);

    /// <summary>
    /// Cancellation is checked after the verifier returns, so a cancelled run never counts as
    /// trusted. A denial carries the verdict's failure code in the exception.
    /// </summary>
    internal static async Task RequirePublisherAsync(
        string path, IAuthenticodeVerifier verifier, PublisherTrustPolicy policy, CancellationToken ct)
    {
        var verdict = await verifier.VerifyAsync(path, policy, ct);
        ct.ThrowIfCancellationRequested();
        if (!verdict.Trusted) throw new SignatureVerificationException(verdict.FailureCode);
    }
}

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal static class ProtectedUpdateStorage
{
    private static readonly SecurityIdentifier Admin =
        new(WellKnownSidType.BuiltinAdministratorsSid, null);
    private static readonly SecurityIdentifier System =
        new(WellKnownSidType.LocalSystemSid, null);
    /// <summary>
    /// Raw generic-right bits are included in the masks so that an ACE stored in generic form is
    /// still caught by Validate.
    /// </summary>
    private const FileSystemRights GenericAll = (FileSystemRights)0x10000000;
    private const FileSystemRights GenericWrite = (FileSystemRights)0x40000000;
    [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
    private static extern SafeFileHandle CreateFile(
        string name, uint access, uint share, nint security, uint creation,
        uint flags, nint template);
    internal static string Root => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
        "Howl.Updates");
    private static UnauthorizedAccessException Unsafe() =>
        new(Loc.T("err_update_protected"));
    /// <summary>
    /// A SID counts as trusted when it is the expected owner or when ServiceStorageSecurity accepts
    /// it.
    /// </summary>
    private static bool Trusted(SecurityIdentifier sid, SecurityIdentifier owner) =>
        sid.Equals(owner) || ServiceStorageSecurity.IsTrustedOwner(sid);
    /// <summary>
    /// The ACL is protected, so parent rules are not inherited or copied. SYSTEM, Administrators
    /// and the owner get full control, deduplicated when the owner is one of them, and Users get
    /// read and execute. Every rule flows down to child files and folders.
    /// </summary>
    internal static DirectorySecurity Acl(SecurityIdentifier owner)
    {
        var acl=new DirectorySecurity();acl.SetAccessRuleProtection(true,false);
        acl.SetOwner(owner);
        foreach(var sid in new[]{System,Admin,owner}.Distinct())
            acl.AddAccessRule(new FileSystemAccessRule(sid,FileSystemRights.FullControl,
                InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,
                PropagationFlags.None,AccessControlType.Allow));
        acl.AddAccessRule(new FileSystemAccessRule(
            new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid,null),
            FileSystemRights.ReadAndExecute,
            InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,
            PropagationFlags.None,AccessControlType.Allow));
        return acl;
    }
    /// <summary>
    /// Validation rejects reparse points, owners outside Trusted and null DACLs. It also rejects
    /// any effective Allow ACE that grants an untrusted SID a right in the mask. For an ancestor,
    /// that mask covers only child deletion and permission or ownership changes. inspectWrites
    /// false skips the ACE scan, and files must have exactly one hard link.
    /// </summary>
    private static void Validate(
        string path, bool directory, SecurityIdentifier owner, bool ancestor = false, bool inspectWrites = true)
    {
        if ((File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0) throw Unsafe();
        FileSystemSecurity security = directory
            ? new DirectoryInfo(path).GetAccessControl()
            : new FileInfo(path).GetAccessControl();
        // A null DACL grants everyone full access, so its absence in the raw descriptor is treated
        // as unsafe.
        if (security.GetOwner(typeof(SecurityIdentifier)) is not SecurityIdentifier actual ||
            !Trusted(actual,owner) ||
            new RawSecurityDescriptor(security.GetSecurityDescriptorBinaryForm(),0).DiscretionaryAcl is null)
            throw Unsafe();
        var mask = (ancestor
            ? FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.ChangePermissions |
                FileSystemRights.TakeOwnership
            : FileSystemRights.WriteData | FileSystemRights.AppendData | FileSystemRights.WriteExtendedAttributes |
                FileSystemRights.DeleteSubdirectoriesAndFiles | FileSystemRights.WriteAttributes |
                FileSystemRights.Delete | FileSystemRights.ChangePermissions | FileSystemRights.TakeOwnership)
            | GenericAll;
        if (!ancestor) mask |= GenericWrite;
        // Inherit-only ACEs are ignored because they do not apply to this object itself.
        if (inspectWrites && security.GetAccessRules(true,true,typeof(SecurityIdentifier)).Cast<FileSystemAccessRule>().Any(r =>
            r.AccessControlType == AccessControlType.Allow && (r.PropagationFlags & PropagationFlags.InheritOnly) == 0 &&
            (r.FileSystemRights & mask) != 0 && !Trusted((SecurityIdentifier)r.IdentityReference,owner))) throw Unsafe();
        if (!directory && WindowsPipeIdentity.LinkCount(path) != 1) throw Unsafe();
    }
    /// <summary>
    /// Only fully qualified, non-UNC paths on fixed drives are accepted. The stack is filled from
    /// the target up to the drive root, and popping it opens and checks each level from the drive
    /// root downward.
    /// </summary>
    private static IDisposable LockParents(
        string path, string root, SecurityIdentifier owner)
    {
        if (!Path.IsPathFullyQualified(path) || path.StartsWith(@"\\", StringComparison.Ordinal) ||
            new DriveInfo(Path.GetPathRoot(path)!).DriveType != DriveType.Fixed) throw Unsafe();
        var pending=new Stack<string>();
        for(var d=new DirectoryInfo(path); d is not null; d=d.Parent) pending.Push(d.FullName);
        var locks=new List<IDisposable>();
        try
        {
            while(pending.TryPop(out var current))
            {
                var h=CreateFile(current, 0x81, 0x3, IntPtr.Zero, 3,
                    0x00200000|0x02000000, IntPtr.Zero);
                // If any level cannot be opened, the whole call fails, and the catch releases the
                // handles already taken.
                if(h.IsInvalid)
                {
                    h.Dispose();
                    throw Unsafe();
                }
                locks.Add(h);
                // A level counts as an ancestor when it is neither root nor inside it. Say root is
                // X:\A\B: then X:\ and X:\A are ancestors. X:\A, the root's parent, still gets its
                // ACEs scanned, while X:\ gets only the owner, DACL and reparse checks.
                var ancestor=!string.Equals(current,root,StringComparison.OrdinalIgnoreCase) &&
                    !current.StartsWith(root+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase);
                Validate(current,true,owner,ancestor,!ancestor ||
                    string.Equals(current,Path.GetDirectoryName(root),StringComparison.OrdinalIgnoreCase));
            }
            return new Lease(locks);
        }
        catch
        {
            foreach(var h in locks)h.Dispose();
            throw;
        }
    }
    /// <summary>
    /// Owns the collected handles until disposed.
    /// </summary>
    private sealed class Lease(List<IDisposable> handles):IDisposable
    {
        /// <summary>
        /// Releases handles in reverse order of acquisition, innermost first.
        /// </summary>
        public void Dispose(){for(var i=handles.Count-1;i>=0;i--)handles[i].Dispose();}
    }
    private static string StageDirectory(string file, string root)
    {
        var full=Path.GetFullPath(file);
        var directory=Path.GetDirectoryName(full);
        var name=Path.GetFileName(directory);
        if(!string.Equals(Path.GetFileName(full),"setup.exe",StringComparison.Ordinal) ||
            !string.Equals(Path.GetDirectoryName(directory),root,StringComparison.OrdinalIgnoreCase) ||
            !name!.StartsWith("update-",StringComparison.Ordinal) ||
            !Guid.TryParseExact(name[7..],"N",out _)) throw Unsafe();
        return directory!;
    }
    internal static IDisposable OpenReady(PreparedUpdate result) => OpenReady(result,Root,Admin);
    internal static IDisposable OpenReady(
        PreparedUpdate result, string root, SecurityIdentifier owner)
    {
        // Metadata is rejected before the disk is touched. Size must fall in 1..268,435,456 bytes
        // (256L << 20), and the hash must be exactly 64 hex characters.
        if (UpdateChecker.ParseVersion(result.Version) is null ||
            result.Size is <= 0 or > 256L << 20 || result.Sha256 is null ||
            result.Sha256.Length != 64 || result.Sha256.Any(c=>!Uri.IsHexDigit(c))) throw Unsafe();
        var install=LockParents(StageDirectory(result.Path,root),root,owner);
        FileStream? file=null;
        try
        {
            // Validating again once the read handle is open covers the file as it stands while
            // that handle is held.
            Validate(result.Path,false,owner);
            file=new FileStream(result.Path,FileMode.Open,FileAccess.Read,FileShare.Read);
            Validate(result.Path,false,owner);
            // HashData reads the whole stream from its start. The hex digest is compared
            // case-insensitively because the expected hash may be in either case.
            if(file.Length!=result.Size ||
                !Convert.ToHexString(SHA256.HashData(file)).Equals(result.Sha256,
                    StringComparison.OrdinalIgnoreCase)) throw Unsafe();
            // The returned lease keeps the directory handles and the read stream open.
            // FileShare.Read limits other openers to reading until the caller disposes it.
            return new Lease([install,file]);
        }
        catch
        {
            file?.Dispose();
            install.Dispose();
            throw;
        }
    }
    internal static Stage Create() => new(Root,Admin);
    /// <summary>
    /// Represents one update-&lt;guid&gt; directory, which is created by the constructor and
    /// discarded on Dispose unless retained.
    /// </summary>
    internal sealed class Stage:IDisposable
    {
        private readonly string _root,_directory;
        private readonly SecurityIdentifier _owner;
        /// <summary>
        /// Keeps the new directory's chain open for the stage's lifetime; it is released on
        /// Dispose.
        /// </summary>
        private IDisposable? _lease;
        private bool _retained;
        public string FilePath=>Path.Combine(_directory,"setup.exe");
        internal Stage(string root, SecurityIdentifier owner)
        {
            // The steps run in order. The root's parent chain is locked, then root is created with
            // the protected ACL if absent and validated. Next root is locked, old stages are
            // cleaned, and the new directory is created and locked. The parent and root locks end
            // with the constructor, and only _lease stays open.
            _root=Path.GetFullPath(root);_owner=owner;
            _directory=Path.Combine(_root,"update-"+Guid.NewGuid().ToString("N"));
            using var parent=LockParents(Path.GetDirectoryName(_root)!,_root,owner);
            if(!Directory.Exists(_root))new DirectoryInfo(_root).Create(Acl(owner));
            Validate(_root,true,owner);
            using var rootLock=LockParents(_root,_root,owner);
            CleanupOld(_root,owner);
            new DirectoryInfo(_directory).Create(Acl(owner));
            _lease=LockParents(_directory,_root,owner);
        }
        public FileStream CreateFile()
        {
            // CreateNew throws if setup.exe already exists in the new directory.
            var file=new FileStream(FilePath,FileMode.CreateNew,
                FileAccess.ReadWrite,FileShare.Read,
                81920,FileOptions.SequentialScan|FileOptions.Asynchronous);
            try
            {
                // Only the owner is set on this descriptor before Validate checks the resulting
                // file.
                var acl=new FileSecurity();
                acl.SetOwner(_owner);
                new FileInfo(FilePath).SetAccessControl(acl);
                Validate(FilePath,false,_owner);
                return file;
            }
            catch{file.Dispose();throw;}
        }
        public IDisposable OpenReady(PreparedUpdate result)=>
            ProtectedUpdateStorage.OpenReady(result,_root,_owner);
        public void Retain()=>_retained=true;
        /// <summary>
        /// The lease is released first, then TryDiscard takes its own locks to remove the
        /// directory.
        /// </summary>
        public void Dispose()
        {
            _lease?.Dispose();_lease=null;
            if(!_retained)TryDiscard(_directory,_root,_owner);
        }
    }
    /// <summary>
    /// Taking 33 entries is enough to detect more than 32. Too many entries aborts stage creation,
    /// and only directories are offered to TryDiscard.
    /// </summary>
    private static void CleanupOld(string root, SecurityIdentifier owner)
    {
        var entries=Directory.EnumerateFileSystemEntries(root).Take(33).ToArray();
        if(entries.Length>32)throw Unsafe();
        foreach(var entry in entries)
            if(Directory.Exists(entry))
                TryDiscard(entry,root,owner);
    }
    /// <summary>
    /// Cleanup is best effort: every exception is swallowed and the directory is left in place.
    /// StageDirectory makes anything not named like a stage throw here. Root is locked so
    /// concurrent discards are serialized. A directory holding anything besides setup.exe is kept,
    /// and Take(2) suffices because one foreign entry is enough to return.
    /// </summary>
    private static void TryDiscard(string directory, string root, SecurityIdentifier owner)
    {
        try
        {
            StageDirectory(Path.Combine(directory,"setup.exe"),root);
            using var serialize=LockParents(root,root,owner);
            Validate(directory,true,owner);
            if(Directory.EnumerateFileSystemEntries(directory).Take(2).ToArray()
                .Any(e=>!string.Equals(e,Path.Combine(directory,"setup.exe"),
                    StringComparison.OrdinalIgnoreCase))) return;
            if(File.Exists(Path.Combine(directory,"setup.exe")))
            {
                var file=Path.Combine(directory,"setup.exe");
                Validate(file,false,owner);
                // The exclusive open throws if the file is open elsewhere, so an in-use installer
                // is not deleted.
                using(new FileStream(file,FileMode.Open,FileAccess.Read,FileShare.None)){}
                File.Delete(file);
            }
            Directory.Delete(directory);
        }
        catch{}
    }
}

public sealed class PublisherTrustPolicy
{
    private const uint TrustBadDigest = 0x80096010;
    private const uint RevocationOffline = 0x80092013;
    private const uint NoSignature = 0x800B0100;
    private const uint CertExpired = 0x800B0101;
    private const uint CertRevoked = 0x800B010C;
    private const uint RevocationFailure = 0x800B010E;
    private const uint CertWrongUsage = 0x800B0110;

    public static PublisherTrustPolicy Current { get; } = new([]);
    public IReadOnlyList<string> KeyPins { get; }
    public bool IsConfigured => KeyPins.Count != 0;
    /// <summary>
    /// Every pin must be exactly 64 hex characters, and a null pin is rejected too. Pins are stored
    /// in uppercase without duplicates.
    /// </summary>
    internal PublisherTrustPolicy(IEnumerable<string> pins)
    {
        var raw=pins.ToArray();
        if(raw.Any(p=>p is null || p.Length != 64 || p.Any(c=>!Uri.IsHexDigit(c))))
            throw new ArgumentException("Invalid publisher key pin");
        KeyPins=Array.AsReadOnly(raw.Select(p=>p.ToUpperInvariant()).Distinct(StringComparer.Ordinal).ToArray());
    }
    /// <summary>
    /// With no pins configured, the verdict is always a denial.
    /// </summary>
    internal SignatureVerdict Evaluate(IReadOnlyList<NativeSignature> signatures)
    {
        SignatureVerdict Deny(SignatureFailure reason) =>
            new(false,null,false,reason);
        if (!IsConfigured) return Deny(SignatureFailure.NotConfigured);
        // Fewer than 1 or more than 16 signatures is reported as WorkerUnavailable.
        if(signatures.Count<1 || signatures.Count>16)return Deny(SignatureFailure.WorkerUnavailable);
        // The first signature meeting every condition wins and returns its key.
        foreach(var signature in signatures)
            if(signature.TrustStatus==0 && signature.CodeSigningEku &&
                signature.TimestampTrusted && StrongDigest(signature) &&
                Pinned(signature.SignerKeySha256))
                return new(true,signature.SignerKeySha256,true,SignatureFailure.None);
        // If no signature passed but some carry a pinned key, the denial reports the most relevant
        // reason among those. Otherwise it uses failing statuses or missing keys, falling back to
        // Untrusted.
        var pinned=signatures.Where(s=>Pinned(s.SignerKeySha256)).ToArray();
        if(pinned.Length!=0)
            return Deny(MostRelevant(pinned.Select(s=>
                s.TrustStatus!=0?Failure(s.TrustStatus):
                !s.CodeSigningEku?SignatureFailure.WrongUsage:
                !StrongDigest(s)?SignatureFailure.UnsupportedAlgorithm:
                SignatureFailure.TimestampMissing)));
        var failures=signatures.Where(s=>s.TrustStatus!=0 || s.SignerKeySha256 is null)
            .Select(s=>s.TrustStatus!=0?Failure(s.TrustStatus):SignatureFailure.Untrusted)
            .ToArray();
        return Deny(failures.Length!=0?MostRelevant(failures):
            SignatureFailure.Untrusted);
    }
    /// <summary>
    /// The lowest rank wins, so Modified outranks Revoked, and unlisted codes rank last. First
    /// throws on an empty sequence; both callers pass non-empty ones.
    /// </summary>
    private static SignatureFailure MostRelevant(IEnumerable<SignatureFailure> failures) =>
        failures.OrderBy(code=>code switch
        {
            SignatureFailure.Modified=>0,SignatureFailure.Revoked=>1,
            SignatureFailure.RevocationUnavailable=>2,
            SignatureFailure.ExpiredOrClock=>3,SignatureFailure.Untrusted=>4,
            SignatureFailure.WrongUsage=>5,SignatureFailure.UnsupportedAlgorithm=>6,
            SignatureFailure.TimestampMissing=>7,SignatureFailure.Unsigned=>8,
            _=>9
        }).First();
    /// <summary>
    /// The comparison is case-insensitive, so a lowercase key still matches the uppercase stored
    /// pins.
    /// </summary>
    private bool Pinned(string? key) => key is not null &&
        KeyPins.Contains(key,StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// The signature digest and the file digest must both equal the same fixed identifier.
    /// </summary>
    private static bool StrongDigest(NativeSignature signature) =>
        signature.DigestOid=="2.16.840.1.101.3.4.2.1" &&
        signature.FileDigestOid=="2.16.840.1.101.3.4.2.1";
    /// <summary>
    /// Known statuses map to specific failures, so CertRevoked becomes Revoked, while any status
    /// not listed becomes Untrusted.
    /// </summary>
    internal static SignatureFailure Failure(uint status) => status switch
    {
        TrustBadDigest=>SignatureFailure.Modified,
        CertRevoked=>SignatureFailure.Revoked,
        RevocationOffline or RevocationFailure=>SignatureFailure.RevocationUnavailable,
        CertExpired=>SignatureFailure.ExpiredOrClock,
        CertWrongUsage=>SignatureFailure.WrongUsage,
        NoSignature=>SignatureFailure.Unsigned,
        _=>SignatureFailure.Untrusted
    };
}
