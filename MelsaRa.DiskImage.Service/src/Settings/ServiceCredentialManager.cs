using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using MelsaRa.DiskImage.Contracts.Naming;

namespace MelsaRa.DiskImage.Service.Settings;

/// <summary>
/// NAS credentials that the service resolves on its own, by share UNC path, instead of taking
/// them from the CLI.
///
/// A scheduled job only runs to completion when the engine can reach its source AND its
/// destination without asking anyone anything: the service account has no interactive console,
/// so a password prompt would hang the job until it timed out. Local paths have no share root
/// and are left untouched.
///
/// The map is kept in the Windows Credential Manager under the fixed target name
/// "FenmeZo:&lt;share&gt;".
/// </summary>
public sealed class ServiceCredentialManager
{
    private readonly ILogger<ServiceCredentialManager> _logger;

    private const string CredentialPrefix = "FenmeZo:";

    /// <summary>The pre-rename share-credential target name, read (and migrated) when the current
    /// one has nothing.</summary>
    private const string LegacyCredentialPrefix = "RalleTorPESvc:";

    // Backup-encryption passwords, stored under the user name "backup" so they are told apart
    // from a share credential, which carries the logon. The name is a fixed string, so a rename
    // never moves or orphans a saved password.
    private const string BackupPasswordPrefix = "FenmeZo-Backup:";

    // S3/WebDAV secrets, keyed by the destination's credential key. The user name is the access
    // key, so an entry can be told apart without showing its secret. Fixed name, like
    // BackupPasswordPrefix.
    private const string RemoteCredentialPrefix = "FenmeZo-Remote:";

    /// <summary>The pre-rename password target name, read (and migrated) when the current one has
    /// nothing.</summary>
    private const string LegacyBackupPasswordPrefix = "RalleTorPESvc-Backup:";

    // Credential Manager type constants
    private const uint CRED_TYPE_GENERIC = 1;

    private const uint CRED_PERSIST_LOCAL_MACHINE = 2;

    // Network provider constants
    private const int RESOURCETYPE_DISK = 1;

    // =========================================================================
    // Credential Manager (advapi32)
    // =========================================================================

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string targetName, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string targetName, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr credential);

    // =========================================================================
    // Network Provider (mpr)
    // =========================================================================

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NETRESOURCE
    {
        public int dwScope;
        public int dwType;
        public int dwDisplayType;
        public int dwUsage;
        public string? lpLocalName;
        public string? lpRemoteName;
        public string? lpComment;
        public string? lpProvider;
    }

    [DllImport("mpr.dll", EntryPoint = "WNetAddConnection2", CharSet = CharSet.Unicode)]
    private static extern int WNetAddConnection2(ref NETRESOURCE netResource, string? password, string? username, uint flags);

    [DllImport("mpr.dll", EntryPoint = "WNetCancelConnection2", CharSet = CharSet.Unicode)]
    private static extern int WNetCancelConnection2(string lpName, uint dwFlags, bool fForce);

    // =========================================================================
    // Public API
    // =========================================================================

    public ServiceCredentialManager(ILogger<ServiceCredentialManager> logger)
        => _logger = logger;

    /// <summary>Test seam: swaps the Credential Manager write for a recording stub.</summary>
    internal System.Func<string, string, string?, bool>? SaveCredentialOverride { get; set; }

    /// <summary>
    /// Saves a credential for a NAS share so the service can authenticate at job time without
    /// prompting.
    /// </summary>
    public bool SaveCredential(string uncShareRoot, string username, string? password)
    {
        if (string.IsNullOrEmpty(uncShareRoot) || string.IsNullOrEmpty(username))
            return false;

        if (SaveCredentialOverride is not null)
            return SaveCredentialOverride(uncShareRoot, username, password);

        // The target name uses the canonical form of the share, so two spellings of one share
        // write a single entry. TryGetCredential still probes every equivalent form, so entries
        // saved before canonicalisation can still be found.
        var targetName = CredentialPrefix + UncShareRoot.Canonical(uncShareRoot);
        // The password is written as UTF-16 bytes without a terminator. TryReadCredential decodes
        // with the same encoding, so a blob of 2n bytes reads back as n chars.
        var blob = System.Text.Encoding.Unicode.GetBytes(password ?? string.Empty);

        var credential = new CREDENTIAL
        {
            Flags = 0,
            Type = CRED_TYPE_GENERIC,
            TargetName = targetName,
            Comment = "O&O DiskImage Service NAS credential",
            CredentialBlobSize = (uint)blob.Length,
            Persist = CRED_PERSIST_LOCAL_MACHINE,
            UserName = username
        };

        var blobPtr = IntPtr.Zero;
        try
        {
            // With an empty password the blob is zero bytes long and this allocates a zero-length
            // block. The other two save methods ask for at least one byte instead.
            blobPtr = Marshal.AllocHGlobal(blob.Length);
            Marshal.Copy(blob, 0, blobPtr, blob.Length);
            credential.CredentialBlob = blobPtr;

            var result = CredWrite(ref credential, 0);
            if (!result)
            {
                var err = Marshal.GetLastWin32Error();
                _logger.LogError("ServiceCredentialManager: CredWrite failed for '{Share}', error={Error}", uncShareRoot, err);
            }
            else
            {
                _logger.LogInformation("ServiceCredentialManager: Stored credential for '{Share}' as '{User}'", uncShareRoot, username);
            }
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ServiceCredentialManager: Exception saving credential for '{Share}'", uncShareRoot);
            return false;
        }
        finally
        {
            if (blobPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(blobPtr);
            // The managed copy of the secret is zeroed on every path, success or failure. The
            // unmanaged copy is freed just above.
            Array.Clear(blob, 0, blob.Length);
        }
    }

    /// <summary>
    /// Retrieves a saved credential for a NAS share, or returns false if none was stored.
    /// </summary>
    public bool TryGetCredential(string uncShareRoot, out string? username, out string? password)
    {
        username = null;
        password = null;

        if (string.IsNullOrEmpty(uncShareRoot))
            return false;

        try
        {
            // The share may have been saved in another equivalent form; look up every form so
            // an older entry still matches.
            foreach (var variant in UncShareRoot.EquivalentForms(uncShareRoot))
            {
                // The current name is tried before the legacy name for each form. A share that has
                // both entries therefore always gets the current one, and the legacy entry is left
                // alone.
                if (TryReadCredential(CredentialPrefix + variant, out username, out password))
                    return true;

                // Written by a pre-rename build: serve it, and take it across to the current name.
                if (TryReadCredential(LegacyCredentialPrefix + variant, out username, out password))
                {
                    _logger.LogInformation(
                        "ServiceCredentialManager: Migrating credential for '{Share}' from the pre-rename target name", variant);
                    // The legacy entry is deleted only after the save under the current name
                    // succeeds. If the save fails, the old entry stays and the migration runs
                    // again on the next lookup.
                    if (SaveCredential(variant, username!, password ?? string.Empty))
                        CredDelete(LegacyCredentialPrefix + variant, CRED_TYPE_GENERIC, 0);
                    return true;
                }
            }

            return false;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ServiceCredentialManager: Exception retrieving credential for '{Share}'", uncShareRoot);
            return false;
        }
    }

    private static bool TryReadCredential(string targetName, out string? username, out string? password)
    {
        username = null;
        password = null;

        var ptr = IntPtr.Zero;
        try
        {
            if (!CredRead(targetName, CRED_TYPE_GENERIC, 0, out ptr))
                return false;

            // The strings in the copied struct are marshalled into managed memory before CredFree
            // releases the native buffer in the finally block.
            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            username = cred.UserName;
            if (cred.CredentialBlob != IntPtr.Zero && cred.CredentialBlobSize > 0)
            {
                var blob = new byte[cred.CredentialBlobSize];
                Marshal.Copy(cred.CredentialBlob, blob, 0, (int)cred.CredentialBlobSize);
                password = System.Text.Encoding.Unicode.GetString(blob);
                Array.Clear(blob, 0, blob.Length);
            }
            // An entry counts as found only if it has a user name. The password may still be null
            // here, because an empty blob is allowed for shares.
            return !string.IsNullOrEmpty(username);
        }
        finally
        {
            if (ptr != IntPtr.Zero)
                CredFree(ptr);
        }
    }

    /// <summary>
    /// Looks up the saved credential for a share and opens its UNC path under that
    /// identity, so the service account can reach a NAS that only uses a username and password.
    /// A credential saved with a blank password is still used.
    /// </summary>
    public bool ConnectWithStoredCredentials(string targetPath) =>
        TryConnectWithStoredCredentials(targetPath) == 0;

    /// <summary>
    /// Same as <see cref="ConnectWithStoredCredentials"/>, but reports WHY it failed as a Win32
    /// status (0 = connected or already reachable) instead of collapsing every failure to false:
    ///   -1 no credential is saved for the share, -2 the path isn't a UNC share, any other value
    ///   is the WNetAddConnection2 error.
    /// </summary>
    public int TryConnectWithStoredCredentials(string targetPath)
    {
        // A local path ends here with -2. TryGetCredential is never reached, so a local path never
        // causes a lookup or a connection.
        var uncShareRoot = GetUncShareRoot(targetPath);
        if (uncShareRoot is null)
            return -2; // not a UNC path at all, so there is nothing to connect to

        // Already reachable under the service identity? Then there is no need to (and no point in)
        // connecting with a saved credential, since Windows refuses a second connection to a host
        // under a different identity ("multiple connections ... not permitted").
        if (IsShareAccessible(uncShareRoot))
            return 0;

        // A failed lookup and an exception both surface as false here and are reported as -1.
        if (!TryGetCredential(uncShareRoot, out var username, out var password))
        {
            _logger.LogWarning("ServiceCredentialManager: No stored credentials for '{Share}'", uncShareRoot);
            return -1;
        }

        return Connect(uncShareRoot, username!, password ?? string.Empty);
    }

    /// <summary>
    /// Opens the share under the given identity and returns its WNetAddConnection2 status
    /// (0 = connected, anything else is a Win32 error code).
    /// </summary>
    private int Connect(string uncShareRoot, string username, string? password)
    {
        var nr = new NETRESOURCE
        {
            dwType = RESOURCETYPE_DISK,
            lpRemoteName = uncShareRoot
        };

        // The connection has no local device name, so no drive letter is mapped. Flags 0 means the
        // connection is not remembered across logons.
        var result = WNetAddConnection2(ref nr, password, username, 0);
        if (result == 0)
        {
            _logger.LogInformation("ServiceCredentialManager: Connected to '{Share}'", uncShareRoot);
            return 0;
        }

        // An unusable connection to this exact share is already in the table
        // (ERROR_SESSION_CREDENTIAL_CONFLICT / ERROR_ALREADY_ASSIGNED): drop it and retry once.
        if (result == 1219 || result == 85)
        {
            // The forced cancel drops the existing connection even if it has open files. There is
            // exactly one retry, and its error code is what gets returned.
            WNetCancelConnection2(uncShareRoot, 0, true);
            result = WNetAddConnection2(ref nr, password, username, 0);
            if (result == 0)
            {
                _logger.LogInformation("ServiceCredentialManager: Reconnected to '{Share}'", uncShareRoot);
                return 0;
            }
        }

        _logger.LogError("ServiceCredentialManager: WNetAddConnection2 failed for '{Share}', error={Error}", uncShareRoot, result);
        return result;
    }

    /// <summary>
    /// True when the share path is already accessible under the current identity, so it doesn't
    /// need a saved-credential connection.
    /// </summary>
    private static bool IsShareAccessible(string uncShareRoot)
    {
        if (string.IsNullOrEmpty(uncShareRoot))
            return false;
        try
        {
            // A UNC share root is directly enumerable by the current identity when the share
            // exists and is accessible, regardless of how it was mapped/authenticated.
            return Directory.Exists(uncShareRoot);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Extracts the \\server\share portion from a UNC path. Returns null for local paths.
    /// </summary>
    private static string? GetUncShareRoot(string path)
    {
        return UncShareRoot.Of(path);
    }

    // =========================================================================
    // Per-definition backup password
    // =========================================================================

    /// <summary>Test seam: swaps the Credential Manager write for a recording stub.</summary>
    internal System.Func<string, string?, bool>? SaveBackupPasswordOverride { get; set; }

    /// <summary>
    /// Saves the backup-encryption password under the definition's id, so it does not have to
    /// ride along with every CLI launch.
    /// </summary>
    public bool SaveBackupPassword(string definitionId, string? password)
    {
        if (string.IsNullOrEmpty(definitionId))
            return false;

        if (SaveBackupPasswordOverride is not null)
            return SaveBackupPasswordOverride(definitionId, password);

        var targetName = BackupPasswordPrefix + definitionId;
        var blob = System.Text.Encoding.Unicode.GetBytes(password ?? string.Empty);

        var credential = new CREDENTIAL
        {
            Flags = 0,
            Type = CRED_TYPE_GENERIC,
            TargetName = targetName,
            Comment = "O&O DiskImage Service backup-encryption password",
            CredentialBlobSize = (uint)blob.Length,
            Persist = CRED_PERSIST_LOCAL_MACHINE,
            UserName = "backup"
        };

        var blobPtr = IntPtr.Zero;
        try
        {
            // The allocation is at least one byte even for an empty password, so the blob pointer
            // is never zero. A stored empty password still reads back as "none", because
            // TryReadBlobOnly needs a non-empty value.
            blobPtr = Marshal.AllocHGlobal(blob.Length == 0 ? 1 : blob.Length);
            Marshal.Copy(blob, 0, blobPtr, blob.Length);
            credential.CredentialBlob = blobPtr;

            var result = CredWrite(ref credential, 0);
            if (!result)
                _logger.LogError("ServiceCredentialManager: CredWrite (backup password) failed for '{Id}', error={Error}",
                    definitionId, Marshal.GetLastWin32Error());
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ServiceCredentialManager: Exception saving backup password for '{Id}'", definitionId);
            return false;
        }
        finally
        {
            if (blobPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(blobPtr);
            Array.Clear(blob, 0, blob.Length);
        }
    }

    /// <summary>Reads the stored backup password for the definition; false when none is
    /// stored.</summary>
    public bool TryGetBackupPassword(string definitionId, out string? password)
    {
        password = null;
        if (string.IsNullOrEmpty(definitionId))
            return false;

        try
        {
            if (TryReadBlobOnly(BackupPasswordPrefix + definitionId, out password))
                return true;

            // Written by a pre-rename build: serve it, and move it to the current name.
            if (!TryReadBlobOnly(LegacyBackupPasswordPrefix + definitionId, out password))
                return false;

            _logger.LogInformation(
                "ServiceCredentialManager: Migrating backup password for '{Id}' from the pre-rename target name", definitionId);
            // The old entry is deleted only if the copy under the current name was written. If the
            // write fails, the legacy entry is kept and read again next time.
            if (SaveBackupPassword(definitionId, password))
                CredDelete(LegacyBackupPasswordPrefix + definitionId, CRED_TYPE_GENERIC, 0);
            return true;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ServiceCredentialManager: Exception retrieving backup password for '{Id}'", definitionId);
            return false;
        }
    }

    private static bool TryReadBlobOnly(string targetName, out string? password)
    {
        password = null;
        var ptr = IntPtr.Zero;
        try
        {
            if (!CredRead(targetName, CRED_TYPE_GENERIC, 0, out ptr))
                return false;

            var cred = Marshal.PtrToStructure<CREDENTIAL>(ptr);
            if (cred.CredentialBlob != IntPtr.Zero && cred.CredentialBlobSize > 0)
            {
                var blob = new byte[cred.CredentialBlobSize];
                Marshal.Copy(cred.CredentialBlob, blob, 0, (int)cred.CredentialBlobSize);
                password = System.Text.Encoding.Unicode.GetString(blob);
                Array.Clear(blob, 0, blob.Length);
            }
            // Success here depends on the password alone, unlike TryReadCredential, which needs a
            // user name.
            return !string.IsNullOrEmpty(password);
        }
        finally
        {
            if (ptr != IntPtr.Zero)
                CredFree(ptr);
        }
    }

    public bool DeleteBackupPassword(string definitionId)
    {
        if (string.IsNullOrEmpty(definitionId))
            return false;
        // Only the current name is deleted. An entry that was never migrated and still sits under
        // the legacy prefix survives this call.
        var ok = CredDelete(BackupPasswordPrefix + definitionId, CRED_TYPE_GENERIC, 0);
        if (!ok)
        {
            var err = Marshal.GetLastWin32Error();
            // ERROR_NOT_FOUND is not logged, but the method still returns false for it.
            // DeleteRemoteCredential treats the same case as success.
            if (err != 1168 /* ERROR_NOT_FOUND */)
                _logger.LogWarning("ServiceCredentialManager: CredDelete (backup password) failed for '{Id}', error={Error}", definitionId, err);
        }
        return ok;
    }

    // =========================================================================
    // S3 / WebDAV credentials
    // =========================================================================

    /// <summary>
    /// Stores an S3/WebDAV username and secret under the destination's credential key
    /// (trimmed).
    /// </summary>
    public bool SaveRemoteCredential(string key, string username, string? secret)
    {
        // The key is checked before it is trimmed, and trimmed in the same way on save, read and
        // delete, so " k " and "k" reach the same entry.
        if (!RemoteDestinationRules.IsCredentialKey(key) || string.IsNullOrEmpty(username))
            return false;

        var targetName = RemoteCredentialPrefix + key.Trim();
        var blob = System.Text.Encoding.Unicode.GetBytes(secret ?? string.Empty);

        var credential = new CREDENTIAL
        {
            Flags = 0,
            Type = CRED_TYPE_GENERIC,
            TargetName = targetName,
            Comment = "O&O DiskImage Service S3/WebDAV credential",
            CredentialBlobSize = (uint)blob.Length,
            Persist = CRED_PERSIST_LOCAL_MACHINE,
            UserName = username
        };

        var blobPtr = IntPtr.Zero;
        try
        {
            blobPtr = Marshal.AllocHGlobal(blob.Length == 0 ? 1 : blob.Length);
            Marshal.Copy(blob, 0, blobPtr, blob.Length);
            credential.CredentialBlob = blobPtr;

            var result = CredWrite(ref credential, 0);
            if (!result)
                _logger.LogError("ServiceCredentialManager: CredWrite failed for the credential of '{Key}', error={Error}",
                    key, Marshal.GetLastWin32Error());
            else
                _logger.LogInformation("ServiceCredentialManager: Stored the credential for '{Key}'", key);
            return result;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ServiceCredentialManager: Exception saving the credential for '{Key}'", key);
            return false;
        }
        finally
        {
            if (blobPtr != IntPtr.Zero)
                Marshal.FreeHGlobal(blobPtr);
            Array.Clear(blob, 0, blob.Length);
        }
    }

    /// <summary>
    /// Username and secret for the destination; false when none are saved. The secret is null
    /// when an empty one was stored.
    /// </summary>
    public bool TryGetRemoteCredential(string key, out string? username, out string? secret)
    {
        username = null;
        secret = null;
        if (!RemoteDestinationRules.IsCredentialKey(key))
            return false;

        try
        {
            // Remote entries have no legacy prefix, so there is nothing to migrate here.
            return TryReadCredential(RemoteCredentialPrefix + key.Trim(), out username, out secret);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "ServiceCredentialManager: Exception reading the credential for '{Key}'", key);
            return false;
        }
    }

    public bool DeleteRemoteCredential(string key)
    {
        if (!RemoteDestinationRules.IsCredentialKey(key))
            return false;
        if (CredDelete(RemoteCredentialPrefix + key.Trim(), CRED_TYPE_GENERIC, 0))
        {
            _logger.LogInformation("ServiceCredentialManager: Removed the credential for '{Key}'", key);
            return true;
        }
        // ERROR_NOT_FOUND: there was nothing to remove, which is what the caller wanted anyway.
        var err = Marshal.GetLastWin32Error();
        if (err == 1168)
            return true;
        _logger.LogWarning("ServiceCredentialManager: CredDelete failed for the credential of '{Key}', error={Error}", key, err);
        return false;
    }

}
