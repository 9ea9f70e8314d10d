namespace MelsaRa.Shared.FileSystem.Security;

using System;
using System.Collections.Generic;
using System.Security;
using System.Security.Cryptography;

/// <summary>
/// Keeps disk image passwords in memory as SecureString copies.
/// Singleton pattern implementation.
/// </summary>
public class DiskImagePasswordManager : IDisposable
{
  private static DiskImagePasswordManager? _instance;
  private static readonly object _lock = new();

  private readonly Dictionary<string, SecureString> _passwords;
  private bool _disposed;

  /// <summary>
  /// Gets the singleton instance of the password manager.
  /// </summary>
  public static DiskImagePasswordManager Instance
  {
    get
    {
      lock (_lock)
      {
        // Creation is under the lock, so only one instance is ever made.
        _instance ??= new DiskImagePasswordManager();
        return _instance;
      }
    }
  }

  private DiskImagePasswordManager()
  {
    // Keys ignore case, so paths that differ only in case share one password.
    _passwords = new Dictionary<string, SecureString>(StringComparer.OrdinalIgnoreCase);
  }

  /// <summary>
  /// Stores a password for a specific disk image file.
  /// </summary>
  /// <param name="fileName">The file path of the disk image.</param>
  /// <param name="password">The password to store.</param>
  public void StorePassword(string fileName, SecureString password)
  {
    if (string.IsNullOrEmpty(fileName))
    {
      throw new ArgumentNullException(nameof(fileName));
    }

    if (password == null)
    {
      throw new ArgumentNullException(nameof(password));
    }

    lock (_lock)
    {
      // Dispose old password if it exists
      if (_passwords.TryGetValue(fileName, out SecureString? oldPassword))
      {
        oldPassword?.Dispose();
        _ = _passwords.Remove(fileName);
      }

      // Store a copy of the password
      _passwords[fileName] = password.Copy();
    }
  }

  /// <summary>
  /// Retrieves the password for a specific disk image file.
  /// </summary>
  /// <param name="fileName">The file path of the disk image.</param>
  /// <returns>The password if found, null otherwise.</returns>
  public SecureString? GetPassword(string fileName)
  {
    if (string.IsNullOrEmpty(fileName))
    {
      return null;
    }

    lock (_lock)
    {
      // The caller gets its own copy and is expected to dispose it.
      return _passwords.TryGetValue(fileName, out SecureString? password)
        ? password.Copy()
        : null;
    }
  }

  /// <summary>
  /// Checks if a password exists for a specific disk image file.
  /// </summary>
  /// <param name="fileName">The file path of the disk image.</param>
  /// <returns>True if a password exists, false otherwise.</returns>
  public bool HasPassword(string fileName)
  {
    if (string.IsNullOrEmpty(fileName))
    {
      return false;
    }

    lock (_lock)
    {
      return _passwords.ContainsKey(fileName);
    }
  }

  /// <summary>
  /// Removes the password for a specific disk image file.
  /// </summary>
  /// <param name="fileName">The file path of the disk image.</param>
  public void RemovePassword(string fileName)
  {
    if (string.IsNullOrEmpty(fileName))
    {
      return;
    }

    lock (_lock)
    {
      if (_passwords.TryGetValue(fileName, out SecureString? password))
      {
        password?.Dispose();
        _ = _passwords.Remove(fileName);
      }
    }
  }

  /// <summary>
  /// Clears all stored passwords.
  /// </summary>
  public void ClearAll()
  {
    lock (_lock)
    {
      foreach (SecureString? password in _passwords.Values)
      {
        password?.Dispose();
      }

      _passwords.Clear();
    }
  }

  /// <summary>
  /// Disposes the password manager and clears all passwords from memory.
  /// </summary>
  public void Dispose()
  {
    if (!_disposed)
    {
      // The instance stays reachable through Instance after Dispose and keeps working with an
      // empty store.
      ClearAll();
      _disposed = true;
    }

    GC.SuppressFinalize(this);
  }
}
