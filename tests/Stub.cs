using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

// Starts the stand-in server of stubs/FlexServer on free ports over a copy of its sample library,
// one with the relay account home/s3cret and one that asks for the login ann/pw1
// and has the relay account bare/s3cret, published with no key, and runs Flex.exe.
public class Stub : IDisposable {
    /// <summary>
    /// Walks up from the test output folder to the first directory that contains stubs.
    /// </summary>
    public static readonly string Root = FindRoot(AppDomain.CurrentDomain.BaseDirectory);
    /// <summary>
    /// Each fixture serves its own copy, so tests can add movies without touching the sample
    /// library.
    /// </summary>
    public readonly string Library = Path.Combine(Temp(), "library");
    public readonly string Url, AuthUrl;
    readonly Process server, authServer;

    public Stub() {
        string sample = Path.Combine(Root, "stubs", "library");
        foreach (var f in Directory.GetFiles(sample, "*", SearchOption.AllDirectories)) {
            // The +1 drops the separator after the sample path.
            string t = Path.Combine(Library, f.Substring(sample.Length + 1));
            Directory.CreateDirectory(Path.GetDirectoryName(t));
            File.Copy(f, t);
        }
        // Every copy gets a fresh time; backdating meadow by an hour makes harbor the newest
        // movie.
        File.SetLastWriteTimeUtc(Path.Combine(Library, "meadow", "master.m3u8"), DateTime.UtcNow.AddHours(-1));
        // Child processes inherit this, so a client started without its own FLEX_CACHE writes to a
        // throwaway folder.
        Environment.SetEnvironmentVariable("FLEX_CACHE", Temp());
        string bin = Temp();
        // The output is read to the end before waiting, so a full pipe cannot stall the build.
        using (var b = Process.Start(new ProcessStartInfo("dotnet", "build \"" + Path.Combine(Root, "stubs", "FlexServer") + "\" -o \"" + bin + "\"") { UseShellExecute = false, RedirectStandardOutput = true })) {
            b.StandardOutput.ReadToEnd();
            b.WaitForExit();
        }
        server = Start(Path.Combine(bin, "FlexServer.dll"), "--account home --secret s3cret", out Url);
        authServer = Start(Path.Combine(bin, "FlexServer.dll"), "--user ann --password pw1 --account bare --secret s3cret --no-key", out AuthUrl);
    }

    Process Start(string dll, string options, out string url) {
        int port = FreePort();
        url = "http://127.0.0.1:" + port;
        var p = Process.Start(new ProcessStartInfo("dotnet", "\"" + dll + "\" \"" + Library + "\" --port " + port + " " + options) { UseShellExecute = false });
        // Polls every 200 ms, at most 150 times (about 30 seconds); the process is returned
        // whether or not it ever answered.
        for (int i = 0; i < 150 && !new Link().Connect(url); i++) System.Threading.Thread.Sleep(200);
        return p;
    }

    public void Dispose() { server.Kill(); authServer.Kill(); }

    public static int FreePort() {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int port = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        return port;
    }

    public static string Temp() {
        return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "flex-tests", Guid.NewGuid().ToString("N"))).FullName;
    }

    static string FindRoot(string d) {
        // TrimEnd('/') makes GetDirectoryName step up one level for a path ending in a slash.
        return Directory.Exists(Path.Combine(d, "stubs")) ? d : FindRoot(Path.GetDirectoryName(d.TrimEnd('/')));
    }

    // Runs the built client as a user would, with FLEX_ variables given as name, value pairs.
    public static (int Code, string Output) Flex(string args, params string[] env) {
        // Flex.exe runs under mono from the test output folder; only standard output is captured.
        var psi = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Flex.exe") + "\" " + args) { UseShellExecute = false, RedirectStandardOutput = true };
        // env alternates name and value, so it must have an even length.
        for (int i = 0; i < env.Length; i += 2) psi.EnvironmentVariables[env[i]] = env[i + 1];
        using (var p = Process.Start(psi)) {
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return (p.ExitCode, output);
        }
    }
}

/// <summary>
/// Every class in this collection shares one Stub, so the servers start once and those tests run
/// one after another.
/// </summary>
[CollectionDefinition("stub")]
public class StubCollection : ICollectionFixture<Stub> {}
