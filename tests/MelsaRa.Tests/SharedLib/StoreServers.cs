/*
 * Runs a local S3 emulator and an Apache WebDAV server as child processes on loopback ports, as a
 * shared xUnit collection fixture. The constructor picks the ports, starts both servers, waits
 * until each accepts connections and creates the bucket; if any step throws, it tears down what
 * already started. Dispose kills each process tree and deletes the temporary folder, swallowing
 * errors so that cleanup always reaches the end.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;

namespace MelsaRa.Tests.SharedLib;

/// <summary>moto_server (S3) and Apache mod_dav (WebDAV, /pub without a login) on 127.0.0.1, started for the store tests and stopped after.</summary>
public sealed class StoreServers : IDisposable
{
    public const string Bucket = "copies";
    private readonly List<Process> _processes = new();

    /// <summary>
    /// Apache's ServerRoot, the pub and lock folders, logs and MakeFile output all live here, so
    /// deleting this folder in Dispose removes everything.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("storetests").FullName;
    public string S3Url { get; }
    public string PubUrl { get; }

    public StoreServers()
    {
        int s3Port = FreePort(), davPort = FreePort();
        S3Url = $"http://127.0.0.1:{s3Port}";
        PubUrl = $"http://127.0.0.1:{davPort}/pub";
        try
        {
            Start("moto_server", "-H", "127.0.0.1", "-p", s3Port.ToString());
            Start("apache2", "-f", WriteApacheConfig(davPort), "-DFOREGROUND");
            WaitFor(s3Port);
            WaitFor(davPort);
            using var client = new HttpClient();
            // EnsureSuccessStatusCode turns a refused bucket creation into an exception, which
            // sends control to the cleanup below.
            client.PutAsync($"{S3Url}/{Bucket}", null).Result.EnsureSuccessStatusCode();
        }
        catch
        {
            // An object whose constructor throws is never handed back to be disposed, so the
            // servers already started must be stopped here.
            Dispose();
            throw;
        }
    }

    private string WriteApacheConfig(int port)
    {
        string pub = Path.Combine(Folder, "pub");
        foreach (string dir in new[] { pub, Path.Combine(Folder, "lock") })
            Directory.CreateDirectory(dir);
        // Modes are set explicitly on both subfolders and on the parent so that the www-data
        // worker account named in the config can use them.
        foreach (string dir in new[] { pub, Path.Combine(Folder, "lock") })
            File.SetUnixFileMode(dir, (UnixFileMode)0x1FF);
        File.SetUnixFileMode(Folder, (UnixFileMode)0x1ED);
        var modules = new[] { "mpm_event", "authz_core", "dav", "dav_fs", "alias" };
        string config = $"""
            ServerRoot {Folder}
            ServerName 127.0.0.1
            Listen 127.0.0.1:{port}
            {string.Join("\n", modules.Select(m => $"LoadModule {m}_module /usr/lib/apache2/modules/mod_{m}.so"))}
            User www-data
            Group www-data
            PidFile {Folder}/httpd.pid
            ErrorLog {Folder}/error.log
            DavLockDB {Folder}/lock/DavLock
            Alias /pub {pub}
            <Directory {pub}>
              Dav On
              Require all granted
            </Directory>
            """;
        string path = Path.Combine(Folder, "httpd.conf");
        File.WriteAllText(path, config);
        return path;
    }

    private void Start(string program, params string[] args)
    {
        var info = new ProcessStartInfo(program) { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (string arg in args)
            info.ArgumentList.Add(arg);
        Process process = Process.Start(info)!;
        // Both output streams are redirected and drained by empty handlers, so a chatty server
        // cannot stall on a full pipe.
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    private static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        // Port 0 lets the system choose a free port, and the listener is stopped at once so the
        // server can bind to it.
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static void WaitFor(int port)
    {
        // Tries to connect every 200 ms for up to 30 s; a SocketException just means the server is
        // not listening yet.
        for (var watch = Stopwatch.StartNew(); watch.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(200))
        {
            try
            {
                using var client = new TcpClient();
                client.Connect(IPAddress.Loopback, port);
                return;
            }
            catch (SocketException)
            {
            }
        }
        throw new TimeoutException($"No server answered on port {port}.");
    }

    /// <summary>A file of the size filled with varying bytes.</summary>
    public string MakeFile(string name, int size)
    {
        byte[] data = new byte[size];
        // Seeding with the size makes the contents repeatable: the same size yields the same
        // bytes.
        new Random(size).NextBytes(data);
        string path = Path.Combine(Folder, name);
        File.WriteAllBytes(path, data);
        return path;
    }

    public void Dispose()
    {
        foreach (Process process in _processes)
        {
            try
            {
                // Killing the whole tree also stops any processes the server started, and the wait
                // for exit is bounded at 5 s.
                process.Kill(entireProcessTree: true);
                process.WaitForExit(5000);
            }
            catch (Exception)
            {
            }
            process.Dispose();
        }
        try
        {
            Directory.Delete(Folder, true);
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Test classes that give the name "stores" in [Collection] share one StoreServers instance.
/// </summary>
[CollectionDefinition("stores")]
public sealed class StoreServersCollection : ICollectionFixture<StoreServers>
{
}
