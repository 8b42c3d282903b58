/*
 * Lets the tests run the updater against a real HTTP listener. Publish stores an archive and its
 * manifest in Files under the request paths. Answer looks up each request's unescaped path and
 * streams the bytes in 4096-byte chunks, and Zip builds small archives with a chosen entry. Tests
 * may change Files and Pause while the server runs.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

// A release server on 127.0.0.1 for the tests: serves the files it holds, with a pause between chunks where asked.
sealed class ReleaseServer : IDisposable
{
    /// <summary>
    /// These keys are compared with the unescaped request path, so the spaces that clients send as
    /// %20 match here.
    /// </summary>
    internal const string Manifest = "/macos/manifest.json", Archive = "/macos/Bell at the Ford 2D.app.zip";
    internal readonly ConcurrentDictionary<string, byte[]> Files = new ConcurrentDictionary<string, byte[]>();
    internal readonly string Address;
    internal int Pause;
    private readonly HttpListener listener = new HttpListener();

    internal ReleaseServer()
    {
        // The system assigns a free loopback port to a probe listener, which is then released so
        // that HttpListener can bind the same port.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        Address = "http://127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port + "/";
        probe.Stop();
        listener.Prefixes.Add(Address);
        listener.Start();
        // The accept loop has no exit of its own; it stops when closing the listener makes
        // GetContextAsync throw.
        Task.Run(async () => { while (true) Answer(await listener.GetContextAsync()); });
    }

    /// <summary>
    /// Being async void, each request is served without holding up the accept loop. Every exception
    /// is swallowed, such as a client closing the connection after a cancel.
    /// </summary>
    private async void Answer(HttpListenerContext context)
    {
        try
        {
            using (var response = context.Response)
            {
                if (!Files.TryGetValue(Uri.UnescapeDataString(context.Request.Url.AbsolutePath), out var body))
                {
                    response.StatusCode = 404;
                    return;
                }
                // Content-Length lets the client know the size. Pause, in milliseconds, follows
                // each 4096 bytes: a 1 MiB body makes 256 pauses.
                response.ContentLength64 = body.Length;
                for (int at = 0; at < body.Length; at += 4096)
                {
                    await response.OutputStream.WriteAsync(body, at, Math.Min(4096, body.Length - at));
                    await Task.Delay(Pause);
                }
            }
        }
        catch (Exception) { }
    }

    // Publishes a release of the given version: the archive and a manifest of its size and SHA-256.
    internal void Publish(string version, byte[] archive, long? size = null, string sha256 = null)
    {
        Files[Archive] = archive;
        // size and sha256 replace the true values, so a manifest can disagree with its archive.
        Files[Manifest] = Encoding.UTF8.GetBytes("{\"version\":\"" + version +
            "\",\"files\":[{\"name\":\"Bell at the Ford 2D.app.zip\",\"size\":" + (size ?? archive.Length) +
            ",\"sha256\":\"" + (sha256 ?? Convert.ToHexStringLower(SHA256.HashData(archive))) + "\"}]}");
    }

    /// <summary>
    /// The entry holds the text 1.1.0; by default it lies below Bell at the Ford 2D.app/, the
    /// folder the update tests require every entry to be in.
    /// </summary>
    internal static byte[] Zip(string entry = "Bell at the Ford 2D.app/Contents/Info.plist")
    {
        var memory = new MemoryStream();
        // leaveOpen keeps memory usable after the archive is disposed, and disposing the archive
        // before ToArray writes the zip's central directory.
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
        using (var writer = new StreamWriter(zip.CreateEntry(entry).Open()))
            writer.Write("1.1.0");
        return memory.ToArray();
    }

    public void Dispose() { listener.Close(); }
}
