/*
 * Saves, reads, lists and removes share passwords in the Windows Credential Manager through
 * advapi32 P/Invoke. Each entry is a generic credential whose target name is a fixed prefix plus a
 * share root. Saving and deleting use UncShareRoot.Canonical, while lookups try every spelling
 * from UncShareRoot.EquivalentForms, so entries written under another form are still found.
 * Passwords travel as UTF-16 bytes in an unmanaged blob. Buffers returned by CredRead or
 * CredEnumerate are released with CredFree, and blobs this class allocates are released with
 * FreeHGlobal. It also provides the UNC helpers that NetworkAwareFile and NetworkShareConnector
 * call.
 */
using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;
using MelsaRa.DiskImage.Contracts.Engine;
using MelsaRa.DiskImage.Contracts.Naming;
using MelsaRa.Shared.Lib.Base.Logging;

namespace MelsaRa.DiskImage.Shared.Logic.Network;

public static class NetworkCredentialManager
{
    /// <summary>
    /// The field order and sizes follow the native CREDENTIALW layout, which PtrToStructure and
    /// CredWrite depend on. Sequential layout with Unicode strings marshals each string field as a
    /// wide-character pointer, so reordering fields breaks reads and writes.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct CREDENTIAL
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public System.Runtime.InteropServices.ComTypes.FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredWrite", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref CREDENTIAL credential, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredRead", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string targetName, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredEnumerate", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredEnumerate(string filter, uint flags, out int count, out IntPtr credentials);

    [DllImport("advapi32.dll", EntryPoint = "CredDelete", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string targetName, uint type, uint flags);

    [DllImport("advapi32.dll", EntryPoint = "CredFree")]
    private static extern void CredFree(IntPtr credential);

    /// <summary>
    /// Every target name starts with this prefix, so the CredEnumerate filter prefix plus "*"
    /// returns only this class's entries, and GetAllStoredCredentials strips it again.
    /// </summary>
    private const string CredentialPrefix = "RalleTor:";

    private const uint CRED_TYPE_GENERIC = 0x00000001;
    /// <summary>
    /// Local-machine persistence keeps the entry across logon sessions on this computer.
    /// </summary>
    private const uint CRED_PERSIST_LOCAL_MACHINE = 0x00000002;

    /// <summary>
    /// Returns false without writing when the share root or username is empty. A null password is
    /// stored as a zero-length blob. Whatever the outcome, the unmanaged blob is freed and the
    /// managed password bytes are zeroed in finally.
    /// </summary>
    public static bool SaveCredential(string uncShareRoot, string username, string password)
    {
        if (string.IsNullOrEmpty(uncShareRoot) || string.IsNullOrEmpty(username))
        {
            return false;
        }

        var canonical = UncShareRoot.Canonical(uncShareRoot);
        var targetName = CredentialPrefix + canonical;
        // UTF-16 uses two bytes per character, so "ab" becomes 4 bytes and CredentialBlobSize is
        // twice the character count. TryReadCredential decodes with the same encoding.
        var passwordBytes = Encoding.Unicode.GetBytes(password ?? string.Empty);

        var cred = new CREDENTIAL
        {
            Flags = 0,
            Type = CRED_TYPE_GENERIC,
            TargetName = targetName,
            Comment = "O&O DiskImage NAS backup credential",
            CredentialBlobSize = (uint)passwordBytes.Length,
            Persist = CRED_PERSIST_LOCAL_MACHINE,
            UserName = username
        };

        IntPtr blobPtr = IntPtr.Zero;
        try
        {
            blobPtr = Marshal.AllocHGlobal(passwordBytes.Length);
            Marshal.Copy(passwordBytes, 0, blobPtr, passwordBytes.Length);
            cred.CredentialBlob = blobPtr;

            var result = CredWrite(ref cred, 0);
            if (!result)
            {
                var error = Marshal.GetLastWin32Error();
                Internals.Log?.Error($"NetworkCredentialManager.SaveCredential: CredWrite failed for '{uncShareRoot}', error={error}");
            }
            return result;
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"NetworkCredentialManager.SaveCredential: Exception for '{uncShareRoot}': {ex.Message}");
            return false;
        }
        finally
        {
            if (blobPtr != IntPtr.Zero)
            {
                Marshal.FreeHGlobal(blobPtr);
            }

            Array.Clear(passwordBytes, 0, passwordBytes.Length);
        }
    }

    /// <summary>
    /// Tries each equivalent spelling of the share root in order. The first entry that reads
    /// successfully with a non-empty username wins.
    /// </summary>
    public static bool TryGetCredential(string uncShareRoot, out string? username, out string? password)
    {
        username = null;
        password = null;

        if (string.IsNullOrEmpty(uncShareRoot))
        {
            return false;
        }

        foreach (var form in UncShareRoot.EquivalentForms(uncShareRoot))
        {
            if (TryReadCredential(CredentialPrefix + form, out username, out password))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Reads exactly one target name. The blob is decoded into the password only when it is
    /// non-empty, so an empty stored password comes back as null.
    /// </summary>
    private static bool TryReadCredential(string targetName, out string? username, out string? password)
    {
        username = null;
        password = null;
        IntPtr credPtr = IntPtr.Zero;
        try
        {
            var result = CredRead(targetName, CRED_TYPE_GENERIC, 0, out credPtr);
            if (!result)
            {
                return false;
            }

            // PtrToStructure copies the native record into managed fields, so username and
            // password stay usable after CredFree runs in finally.
            var cred = Marshal.PtrToStructure<CREDENTIAL>(credPtr);
            username = cred.UserName;

            if (cred.CredentialBlob != IntPtr.Zero && cred.CredentialBlobSize > 0)
            {
                var passwordBytes = new byte[cred.CredentialBlobSize];
                Marshal.Copy(cred.CredentialBlob, passwordBytes, 0, (int)cred.CredentialBlobSize);
                password = Encoding.Unicode.GetString(passwordBytes);
                Array.Clear(passwordBytes, 0, passwordBytes.Length);
            }

            // An entry with an empty username counts as not found, even if a password was decoded.
            return !string.IsNullOrEmpty(username);
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"NetworkCredentialManager.TryGetCredential: Exception for '{targetName}': {ex.Message}");
            return false;
        }
        finally
        {
            if (credPtr != IntPtr.Zero)
            {
                CredFree(credPtr);
            }
        }
    }

    /// <summary>
    /// Resolves the stored credential for a remote destination credential key into an
    /// <see cref="EngineRemoteCredential"/> (key, username and secret).
    ///
    /// Returns <c>null</c> when <paramref name="credentialKey"/> is not a well-formed
    /// credential key, or when no credential is stored under it.
    /// </summary>
    public static EngineRemoteCredential? GetRemoteCredential(string? credentialKey)
    {
        if (!RemoteDestinationRules.IsCredentialKey(credentialKey))
        {
            return null;
        }

        // The key is trimmed and looked up exactly, without EquivalentForms, and the trimmed key
        // is what the result reports.
        var key = credentialKey!.Trim();
        if (!TryReadCredential(CredentialPrefix + key, out var username, out var password))
        {
            return null;
        }

        return new EngineRemoteCredential
        {
            Key = key,
            Username = username ?? string.Empty,
            Secret = password ?? string.Empty,
        };
    }

    /// <summary>
    /// Unlike TryGetCredential, this only asks whether CredRead succeeds for any form and does not
    /// require a username. It can therefore return true where TryGetCredential returns false. Each
    /// buffer is freed before the next form is tried.
    /// </summary>
    public static bool HasCredential(string uncShareRoot)
    {
        if (string.IsNullOrEmpty(uncShareRoot))
        {
            return false;
        }

        foreach (var form in UncShareRoot.EquivalentForms(uncShareRoot))
        {
            IntPtr credPtr = IntPtr.Zero;
            try
            {
                if (CredRead(CredentialPrefix + form, CRED_TYPE_GENERIC, 0, out credPtr))
                {
                    return true;
                }
            }
            finally
            {
                if (credPtr != IntPtr.Zero)
                {
                    CredFree(credPtr);
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Deletes the canonical entry and, when the input is spelled differently, the entry under the
    /// literal input as well. Returns true if either delete succeeded.
    /// </summary>
    public static bool DeleteCredential(string uncShareRoot)
    {
        if (string.IsNullOrEmpty(uncShareRoot))
        {
            return false;
        }

        var canonical = UncShareRoot.Canonical(uncShareRoot);
        var result = CredDelete(CredentialPrefix + canonical, CRED_TYPE_GENERIC, 0);

        if (!string.Equals(canonical, uncShareRoot, StringComparison.Ordinal))
        {
            result |= CredDelete(CredentialPrefix + uncShareRoot, CRED_TYPE_GENERIC, 0);
        }

        return result;
    }

    /// <summary>
    /// Target is the stored target name with the prefix removed, and Password is the decoded plain
    /// text or null.
    /// </summary>
    public sealed class StoredCredentialInfo
    {
        public string Target { get; set; } = string.Empty;
        public string? Username { get; set; }
        public string? Password { get; set; }
    }

    /// <summary>
    /// Returns an empty list when nothing matches the filter, when CredEnumerate fails, or when an
    /// exception is thrown. In the exception case, entries already gathered are kept.
    /// </summary>
    public static List<StoredCredentialInfo> GetAllStoredCredentials()
    {
        var results = new List<StoredCredentialInfo>();

        try
        {
            if (!CredEnumerate(CredentialPrefix + "*", 0, out int count, out var credsPtr))
            {
                return results;
            }

            try
            {
                for (var i = 0; i < count; i++)
                {
                    // credsPtr points to an array of count pointers, one per CREDENTIAL. On a
                    // 64-bit process, entry 2 is read at byte offset 16.
                    var cred = Marshal.PtrToStructure<CREDENTIAL>(Marshal.ReadIntPtr(credsPtr, i * IntPtr.Size));

                    var target = cred.TargetName;
                    if (target.StartsWith(CredentialPrefix))
                    {
                        // Removing the prefix yields the same form of key that the save and lookup
                        // methods take.
                        target = target[CredentialPrefix.Length..];
                    }

                    string? password = null;
                    if (cred.CredentialBlob != IntPtr.Zero && cred.CredentialBlobSize > 0)
                    {
                        var passwordBytes = new byte[cred.CredentialBlobSize];
                        Marshal.Copy(cred.CredentialBlob, passwordBytes, 0, (int)cred.CredentialBlobSize);
                        password = Encoding.Unicode.GetString(passwordBytes);
                        Array.Clear(passwordBytes, 0, passwordBytes.Length);
                    }

                    results.Add(new StoredCredentialInfo
                    {
                        Target = target,
                        Username = cred.UserName,
                        Password = password
                    });
                }
            }
            finally
            {
                CredFree(credsPtr);
            }
        }
        catch (Exception ex)
        {
            Internals.Log?.Error($"NetworkCredentialManager.GetAllStoredCredentials: {ex.Message}");
        }

        return results;
    }

    /// <summary>
    /// NetworkShareConnector treats a null result as "not a share path" and gives up.
    /// </summary>
    public static string? GetUncShareRoot(string path)
    {
        return UncShareRoot.Of(path);
    }

    /// <summary>
    /// Only a leading double backslash is checked, so "//server/share" returns false and nothing
    /// after the prefix is validated.
    /// </summary>
    public static bool IsUncPath(string? path)
    {
        return !string.IsNullOrEmpty(path) && path.StartsWith(@"\\");
    }
}
