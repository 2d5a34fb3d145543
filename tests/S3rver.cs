/*
 * Runs a local S3-compatible server as a node child process for tests, on a loopback port with one
 * configured bucket. The constructor returns only once the bucket answers over HTTP. Client then
 * hands out R2Client instances bound to that endpoint, and Dispose stops the process and deletes
 * its data folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using Zenronor.Patch.Core;

/// s3rver, the S3-compatible server that stands for the R2 bucket and the patch server, on a free port of
/// 127.0.0.1 with the bucket "zenronor". The build installs it (npm ci) on a fresh clone.
public sealed class S3rver : IDisposable
{
    public const string Bucket = "zenronor";
    public readonly Uri Endpoint;
    public readonly HttpClient Http = new();
    readonly string _data = Directory.CreateTempSubdirectory("s3rver-").FullName;
    readonly Process _server;

    public S3rver()
    {
        // Binding to port 0 lets the OS choose a free port, and the listener is stopped at once so
        // the server can bind to that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var root = AppContext.BaseDirectory;
        // Walks up from the test output folder to the first folder that holds package.json, where
        // node_modules is installed.
        while (!File.Exists(Path.Combine(root, "package.json")))
            root = Path.GetDirectoryName(root)!;
        var psi = new ProcessStartInfo("node");
        foreach (var a in new[] { Path.Combine(root, "node_modules/s3rver/bin/s3rver.js"), "-d", _data, "-a", "127.0.0.1",
                     "-p", port.ToString(), "--configure-bucket", Bucket, "--silent" })
            psi.ArgumentList.Add(a);
        _server = Process.Start(psi)!;
        Endpoint = new Uri($"http://127.0.0.1:{port}/");
        // Polls up to 100 times with 100 ms gaps, about ten seconds in all, before giving up.
        for (var i = 0; !Ready(); i++)
        {
            if (i == 100)
                throw new TimeoutException("s3rver did not start");
            Thread.Sleep(100);
        }
    }

    bool Ready()
    {
        try
        {
            // A refused connection surfaces through .Result as an AggregateException, which counts
            // as not ready yet.
            return Http.GetAsync(new Uri(Endpoint, Bucket + "/")).Result.IsSuccessStatusCode;
        }
        catch (AggregateException)
        {
            return false;
        }
    }

    public R2Client Client(string secretKey = "S3RVER", string accessKey = "S3RVER") =>
        new(Http, Endpoint, Bucket, new R2Credentials(accessKey, secretKey)) { RetryDelay = TimeSpan.Zero };

    public void Dispose()
    {
        // Kill(true) also stops any child processes of node.
        _server.Kill(true);
        _server.WaitForExit();
        Http.Dispose();
        Directory.Delete(_data, true);
    }
}
