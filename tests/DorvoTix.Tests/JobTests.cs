/*
 * Drives each command through the program's entry point against a sandbox and checks the exit
 * code, the JSON on standard output and the error line; every refusal checked here is exit code 1
 * with empty output and one message. Covered are the device id, status, licence activation,
 * versions over a file feed and a loopback HTTP feed, commands that wait for activation or
 * installation, one-pass sync and worker, the watch interval rule and the start-up refusals. The
 * last test opens the Windows Forms window and pumps its message loop until the background work it
 * starts has finished.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Text;
using System.Text.Json;

namespace DorvoTix.Tests;

/// <summary>One test a job, each through Main as the program starts it.</summary>
public class JobTests
{
    /// <summary>
    /// One and Two are the file sets of two releases; Two changes the plugin's content and adds a
    /// nested file.
    /// </summary>
    static readonly (string, byte[])[] One = [("Alpha.clap", Sandbox.Text("one"))];
    static readonly (string, byte[])[] Two = [("Alpha.clap", Sandbox.Text("two")), ("docs/readme.txt", Sandbox.Text("read me"))];

    [Fact]
    public void DeviceIsCreatedOnceAndPrinted()
    {
        using var sandbox = new Sandbox();
        var first = sandbox.Json("device").GetProperty("device").GetString();
        // The id is 32 lowercase hex digits, and a second call prints the same one, so it is kept
        // in the sandbox after the first call.
        Assert.Matches(new Regex("^[0-9a-f]{32}$"), first);
        Assert.Equal(first, sandbox.Json("device").GetProperty("device").GetString());
    }

    [Fact]
    public void StatusShowsEveryProductOrOne()
    {
        using var sandbox = new Sandbox();
        var all = sandbox.Json("status");
        // Products are listed in registration order, Alpha before Beta.
        Assert.Equal([Sandbox.Alpha, "audio.galdevel.beta"], all.EnumerateArray().Select(v => v.GetProperty("product").GetString()));
        var one = sandbox.Json("status", "audio.galdevel.beta");
        Assert.Equal("Beta", one.GetProperty("name").GetString());
        Assert.False(one.GetProperty("activated").GetBoolean());
    }

    [Fact]
    public void ActivateRefusesWronglySignedAndMalformedLicences()
    {
        using var sandbox = new Sandbox();
        var device = sandbox.Json("device").GetProperty("device").GetString();
        // The $$ raw string interpolates with double braces, so single braces stay literal JSON.
        var licence = $$"""{"schema":1,"product":"{{Sandbox.Alpha}}","device":"{{device}}","licenceId":"L-1"}""";
        var underReleaseKey = Path.Combine(sandbox.Dir, "release-signed.json");
        // Signed with the release key under the release key's id; activation refuses the key id
        // itself.
        File.WriteAllBytes(underReleaseKey, sandbox.Envelope("licence", licence));
        var underLicenceKeyId = Path.Combine(sandbox.Dir, "forged.json");
        // Names a licence key id but is still signed with the release key, so the id is accepted
        // and the signature fails.
        File.WriteAllBytes(underLicenceKeyId, sandbox.Envelope("licence", licence, sandbox.Home.Settings.LicenceKeys.Keys.Single()));
        var malformed = Path.Combine(sandbox.Dir, "malformed.json");
        // Truncated JSON that cannot be parsed.
        File.WriteAllText(malformed, "{\"keyId\":");

        Assert.Equal((1, "", "Unknown publisher signing key."), sandbox.Run("activate", Sandbox.Alpha, underReleaseKey));
        Assert.Equal((1, "", "Publisher signature did not verify."), sandbox.Run("activate", Sandbox.Alpha, underLicenceKeyId));
        Assert.Equal(1, sandbox.Run("activate", Sandbox.Alpha, malformed).Code);
        // None of the three attempts left the product activated.
        Assert.False(sandbox.Json("status", Sandbox.Alpha).GetProperty("activated").GetBoolean());
    }

    [Fact]
    public void VersionsVerifiesTheFileFeedCachesItAndRefusesAnEditedOne()
    {
        using var sandbox = new Sandbox();
        sandbox.Release(Sandbox.Alpha, "1.0.0", One);
        sandbox.Release(Sandbox.Alpha, "1.1.0", Two);
        var catalog = sandbox.Json("versions", Sandbox.Alpha);
        Assert.Equal("1.1.0", catalog.GetProperty("latest").GetString());
        Assert.Equal(["1.0.0", "1.1.0"], catalog.GetProperty("releases").EnumerateArray().Select(r => r.GetProperty("version").GetString()));

        var feed = sandbox.FeedCatalog(Sandbox.Alpha);
        var envelope = Contract.Parse<Envelope>(File.ReadAllBytes(feed));
        // Changes latest in the payload without signing again, so the envelope's signature no
        // longer covers the payload.
        var edited = Encoding.UTF8.GetString(Convert.FromBase64String(envelope.Payload)).Replace("\"latest\":\"1.1.0\"", "\"latest\":\"1.0.0\"");
        File.WriteAllBytes(feed, JsonSerializer.SerializeToUtf8Bytes(envelope with { Payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(edited)) }, Contract.Json));
        Assert.Equal((1, "", "Publisher signature did not verify."), sandbox.Run("versions", Sandbox.Alpha));
        // Offline reads the catalog cached by the first successful call, which still lists both
        // releases.
        Assert.Equal(2, sandbox.Json("versions", Sandbox.Alpha, "--offline").GetProperty("releases").GetArrayLength());
    }

    [Fact]
    public void VersionsReadsALoopbackHttpFeed()
    {
        // Binding port 0 makes the system choose a free port, which is read and released for the
        // HTTP server to take.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        // The --http option is passed to publisher init so the sandbox's feed is served over
        // loopback HTTP on that port.
        using var sandbox = new Sandbox("--http " + port);
        sandbox.Release(Sandbox.Alpha, "1.0.0", One);
        using var server = Process.Start(new ProcessStartInfo("python3",
            $"-m http.server --bind 127.0.0.1 {port} --directory \"{Path.Combine(sandbox.Dir, "feed")}\"")
            { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true })!;
        try
        {
            // Waits up to 100 tries of 100 ms for the server; if it never listens, the versions
            // call below fails the test.
            for (var i = 0; i < 100 && !Listening(port); i++) Thread.Sleep(100);
            Assert.Equal("1.0.0", sandbox.Json("versions", Sandbox.Alpha).GetProperty("latest").GetString());
        }
        finally { server.Kill(); }
    }

    static bool Listening(int port)
    {
        // A connection that opens means the server is listening; a refused one throws
        // SocketException.
        try { using var client = new TcpClient("127.0.0.1", port); return true; }
        catch (SocketException) { return false; }
    }

    [Fact]
    public void DownloadInstallAndRollbackWaitForActivation()
    {
        using var sandbox = new Sandbox();
        sandbox.Release(Sandbox.Alpha, "1.0.0", One);
        // Each of the three commands is refused the same way before activation.
        foreach (var command in new[] { "download", "install", "rollback" })
            Assert.Equal((1, "", "Activate this product first."), sandbox.Run(command, Sandbox.Alpha, "1.0.0"));
        // No packages folder appears in the product's data, so the refused download wrote nothing.
        Assert.False(Directory.Exists(Path.Combine(sandbox.Home.Data(sandbox.Home.Product(Sandbox.Alpha)), "packages")));
    }

    [Fact]
    public void ResumeRecoverAndCheckProjectOnAnUninstalledProduct()
    {
        using var sandbox = new Sandbox();
        // Resume and check-project need an installed product, while recover succeeds and reports
        // clean.
        Assert.Equal((1, "", "Product is not installed."), sandbox.Run("resume", Sandbox.Alpha));
        Assert.Equal((1, "", "Product is not installed."), sandbox.Run("check-project", Sandbox.Alpha, "1"));
        Assert.Equal("clean", sandbox.Json("recover", Sandbox.Alpha).GetProperty("status").GetString());
    }

    [Fact]
    public void SyncAndWorkerMakeOnePass()
    {
        using var sandbox = new Sandbox();
        foreach (var command in new[] { "sync", "worker" })
        {
            var (code, output, _) = sandbox.Run(command);
            Assert.Equal(0, code);
            // One pass reports each of the two registered products as not installed.
            Assert.Equal(2, Regex.Matches(output, "\"status\":\"not-installed\"").Count);
        }
    }

    [Fact]
    public void WatchTakesAnIntervalOnlyInASandbox()
    {
        // Without --sandbox the program is given a settings file next to the test binaries and
        // data under XDG_DATA_HOME inside the sandbox.
        var settings = Path.Combine(AppContext.BaseDirectory, "galdevel-publisher.json");
        using var sandbox = new Sandbox();
        var data = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(sandbox.Dir, "local"));
        // The file feed's URL is swapped for an address under the reserved .invalid domain.
        File.WriteAllText(settings, File.ReadAllText(Path.Combine(sandbox.Dir, "publisher.json"))
            .Replace(new Uri(Path.Combine(sandbox.Dir, "feed") + "/").AbsoluteUri, "https://feed.invalid/"));
        try
        {
            // Outside a sandbox watch refuses an interval argument.
            Assert.Equal((1, "", "Invalid worker options."), Sandbox.Main(["watch", "1000"]));
            // Inside a sandbox an interval is accepted, but 10 is refused as a polling interval.
            Assert.Equal((1, "", "Invalid polling interval."), sandbox.Run("watch", "10"));
        }
        finally
        {
            // The settings file and the environment variable are restored even when an assertion
            // fails, so later tests see neither.
            File.Delete(settings);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", data);
        }
    }

    [Theory]
    [InlineData("missing publisher.json", "Publisher trust is not configured. No product has been changed.")]
    [InlineData("bad marker", "Missing isolated-root marker.")]
    [InlineData("relative sandbox", "Sandbox must be a separate isolated directory.")]
    [InlineData("invalid feed", "Invalid release feed.")]
    [InlineData("overlapping products", "Invalid or overlapping product registration.")]
    [InlineData("unknown product", "Unknown product.")]
    [InlineData("unknown command", "Unknown command/arguments. Use ui, status, device, activate, versions, download, install, rollback, resume, check-project, recover, sync or worker.")]
    public void StartUpRefusals(string fault, string message)
    {
        // Overlapping products are two registrations with the same plugin file name, Same.clap.
        using var sandbox = fault == "overlapping products"
            ? new Sandbox(null, Sandbox.Alpha + ":Alpha:Same.clap", "audio.galdevel.beta:Beta:Same.clap")
            : new Sandbox();
        var settings = Path.Combine(sandbox.Dir, "publisher.json");
        // Each case below breaks one thing in an otherwise valid status command.
        string[] args = ["--sandbox", sandbox.Dir, "status"];
        switch (fault)
        {
            case "missing publisher.json": File.Delete(settings); break;
            // Overwrites the isolated-root marker with content the program rejects.
            case "bad marker": File.WriteAllText(Path.Combine(sandbox.Dir, ".galdevel-test-root"), "galdevel-isolated/2"); break;
            // Keeps only the directory's name, so the sandbox path is relative.
            case "relative sandbox": args[1] = Path.GetFileName(sandbox.Dir); break;
            // Removing the slash after feed makes the feed URL invalid, so the URL has to end in a
            // slash.
            case "invalid feed": File.WriteAllText(settings, File.ReadAllText(settings).Replace("/feed/\"", "/feed\"")); break;
            // Appends a product id that was never registered.
            case "unknown product": args = [.. args, "audio.galdevel.gamma"]; break;
            // Replaces the command with an unknown word and adds a product argument.
            case "unknown command": args[2] = "frobnicate"; args = [.. args, Sandbox.Alpha]; break;
        }
        Assert.Equal((1, "", message), Sandbox.Main(args));
    }

    [Fact]
    public void WindowListsProductsAndChecksVersions()
    {
        using var sandbox = new Sandbox();
        sandbox.Release(Sandbox.Alpha, "1.0.0", One);
        sandbox.Release(Sandbox.Alpha, "1.1.0", Two);
        var home = sandbox.Home;
        // The window loads the registered products and the first product's releases when it is
        // shown.
        using var window = new ManagerWindow(home, new Engine(home));
        window.Show();
        // Flattens the window's control tree, since the controls sit inside nested containers.
        var controls = All(window).ToArray();
        var products = controls.OfType<ComboBox>().Single();
        var releases = controls.OfType<ListBox>().Single();
        Assert.Equal(["Alpha", "Beta"], products.Items.Cast<string>());
        // The first release list arrives asynchronously, so the loop pumps messages until both
        // releases appear.
        Pump(() => releases.Items.Count == 2);
        releases.Items.Clear();
        // The list is cleared first so the wait below sees the result of this click and not the
        // first load; the window is disabled while it checks.
        controls.OfType<Button>().Single(b => b.Text == "Check versions").PerformClick();
        Pump(() => releases.Items.Count == 2 && window.Enabled);
        // The newest release is listed first and marked as the current release.
        Assert.StartsWith("1.1.0", (string)releases.Items[0]);
        Assert.Contains("Current release", (string)releases.Items[0]);
        Assert.Contains(controls.OfType<Label>(), l => l.Text == "Release catalog verified.");
        // Beta has no published releases, so checking it empties the list and shows a Could not
        // find message.
        products.SelectedIndex = 1;
        controls.OfType<Button>().Single(b => b.Text == "Check versions").PerformClick();
        Pump(() => window.Enabled && releases.Items.Count == 0 && controls.OfType<Label>().Any(l => l.Text.Contains("Could not find")));
    }

    /// <summary>
    /// Depth-first: each control comes before its own children.
    /// </summary>
    static IEnumerable<Control> All(Control parent) =>
        parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    static void Pump(Func<bool> done)
    {
        // Fails after 30 seconds; DoEvents lets the window's queued work run on this thread
        // between checks.
        var until = DateTime.UtcNow.AddSeconds(30);
        while (!done())
        {
            Assert.True(DateTime.UtcNow < until, "The window did not finish in time.");
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }
}
