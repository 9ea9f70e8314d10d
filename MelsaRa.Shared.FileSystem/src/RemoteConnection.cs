using System;
using System.Collections.Concurrent;
using MelsaRa.Shared.Lib.Base.Storage;

namespace MelsaRa.Shared.FileSystem;


//
// One open remote location -- an S3 bucket or a share on a webserver. A connection is a
// node of the FileSystem tree: the node itself is the root (its AbstractObject.Name is
// the root path), and everything beneath it is read on demand.
//
// The connection also owns the pool of the open sessions those reads run on. A pooled
// store is checked out for the duration of a read and handed back afterwards, so it is
// reused rather than rebuilt for every folder; the factory delegate creates the member
// stores. At most MaxIdleStores stay idle.
// 
public sealed class RemoteConnection : AbstractObject, IDisposable
{
  //
  // How many open sessions to keep between reads
  // 
  private const int MaxIdleStores = 4;

  public Guid Id { get; }

  public string Kind { get; }

  public string DisplayName { get; set; }

  //
  // Opens another session for this connection
  // 
  private readonly Func<IFileStore> StoreFactory;

  //
  // Sessions that finished their read and are waiting for the next one
  // 
  private readonly ConcurrentBag<IFileStore> IdleStores = new();

  private volatile bool Disposed;

  /// <summary>
  /// The factory is required, since every session in the pool comes from it.
  /// </summary>
  public RemoteConnection(Guid id, string kind, string rootPath, string displayName, Func<IFileStore> storeFactory, AbstractObject parent = null) : base(AbstractObjectType.RemoteConnection, parent)
  {
    AbstractType = AbstractType.Remote;
    Id = id;
    Kind = kind;
    // The root path becomes the node name, so relative-path lookups compare against the trimmed
    // form.
    Name = TrimRoot(rootPath);
    DisplayName = displayName;
    StoreFactory = storeFactory ?? throw new ArgumentNullException(nameof(storeFactory));
  }

  //
  // The root path of an endpoint: an S3 bucket with its prefix, if it has one, or a share
  // address, which gets a scheme from the endpoint's SSL setting when it is given without one.
  // 
  public static string GetRootPath(StorageEndpoint endpoint)
  {
    if (string.Equals(endpoint.Kind, "s3", StringComparison.OrdinalIgnoreCase))
    {
      string bucket = endpoint.BucketName.Trim();
      if (bucket.Length == 0)
      {
        // With no bucket name the root is only the bare scheme, so any prefix that was set is
        // ignored.
        return "s3://";
      }

      string prefix = (endpoint.Prefix ?? string.Empty).Trim('/');
      return prefix.Length == 0 ? "s3://" + bucket : "s3://" + bucket + "/" + prefix;
    }

    string root = (endpoint.Location ?? string.Empty).Trim();
    if (root.IndexOf("://", StringComparison.Ordinal) < 0)
    {
      root = (endpoint.UseSsl ? "https://" : "http://") + root;
    }

    return root.TrimEnd('/');
  }

  //
  // One path segment appended to another: behind a path ending in '/' it joins directly,
  // behind anything else it takes a '/'.
  // 
  public static string CombinePath(string parentPath, string name)
  {
    return parentPath.EndsWith('/') ? parentPath + name : parentPath + "/" + name;
  }

  //
  // The connection an object beneath one belongs to, and the object's path relative to
  // the connection's root, its names joined with '\'.
  // 
  public static bool TryGetLocation(AbstractObject remoteObject, out RemoteConnection connection, out string relativePath)
  {
    connection = null;
    relativePath = string.Empty;
    if (remoteObject == null || !remoteObject.IsRemote)
    {
      return false;
    }

    var chain = new System.Collections.Generic.List<string>();
    AbstractObject node = remoteObject;
    // The walk climbs from the object toward its connection, collecting names from the leaf
    // upward, and stops at the first node that is not remote.
    while (node != null && node is not RemoteConnection && node.IsRemote)
    {
      chain.Add(node.Name);
      node = node.Parent;
    }

    // A chain that runs out of remote nodes before reaching a connection has no location.
    if (node is not RemoteConnection found) { return false; }

    // The names were gathered from the leaf up, so they are reversed to read from the root down.
    chain.Reverse();
    connection = found;
    relativePath = string.Join('\\', chain);
    return true;
  }

  //
  // The path under this connection's root a full path points at, with '\' between its
  // names, or an empty path when it is the root itself.
  // 
  public bool TryGetRelativePath(string fullPath, out string relativePath)
  {
    relativePath = string.Empty;

    string path = fullPath.TrimEnd('/');
    // The root itself matches with or without trailing '/' and gives an empty relative path.
    if (string.Equals(path, Name.TrimEnd('/'), StringComparison.Ordinal))
    {
      return true;
    }

    string prefix = Name.EndsWith('/') ? Name : Name + "/";
    if (!path.StartsWith(prefix, StringComparison.Ordinal))
    {
      return false;
    }

    relativePath = path[prefix.Length..].Replace('/', '\\');
    return true;
  }

  //
  // A root loses its trailing '/', except a bare scheme such as "s3://", which keeps its "//".
  // 
  private static string TrimRoot(string rootPath)
  {
    string root = rootPath.TrimEnd('/');
    return root.EndsWith(':') ? root + "//" : root;
  }

  //
  // Checks a session out for one read and hands it back afterwards, so the connections
  // it carries are reused instead of rebuilt for every folder
  // 
  public T Use<T>(Func<IFileStore, T> action)
  {
    // After Dispose no new session is created from the factory.
    ObjectDisposedException.ThrowIf(Disposed, this);

    // An idle session is reused when one is available; otherwise a new one is opened.
    IFileStore store = IdleStores.TryTake(out IFileStore idle) ? idle : StoreFactory();
    try
    {
      return action(store);
    }
    finally
    {
      // The count check and the Add are not atomic, so under concurrent use the pool can briefly
      // grow past MaxIdleStores.
      if (Disposed || IdleStores.Count >= MaxIdleStores)
      {
        // A store returned after Dispose is closed rather than pooled, because Reset has already
        // emptied the pool.
        store.Dispose();
      }
      else
      {
        IdleStores.Add(store);
      }
    }
  }

  /// <summary>
  /// Closes only the idle sessions; sessions checked out at the time are handled when they come
  /// back.
  /// </summary>
  public void Reset()
  {
    while (IdleStores.TryTake(out IFileStore store))
    {
      store.Dispose();
    }
  }

  public void Dispose()
  {
    // The flag is set before the pool is emptied so that a store returned concurrently is disposed
    // instead of being added back.
    Disposed = true;
    Reset();
  }
}
