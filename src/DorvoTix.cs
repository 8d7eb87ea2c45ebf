/*
 * Runs a licence and release manager for configured plugin products, either as a Windows Forms
 * window or as JSON-printing command-line commands over the same ManagerHome and Engine. Main
 * removes an optional sandbox prefix, builds ManagerHome and then Engine, and chooses the window
 * or Cli. ManagerHome loads publisher settings, checks the feed and every product registration,
 * builds separate verifiers for releases and licences, and creates or reads a per-user device
 * identity; its path helpers place product data, plugin scan folders and runtimes. The window
 * sends each engine call to a background task through Do, which disables the form, turns
 * exceptions into messages and refreshes the status line afterwards.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorvoTix;

sealed class ManagerWindow : Form
{
    readonly ManagerHome home;
    readonly Engine engine;
    readonly ComboBox products = new() { DropDownStyle = ComboBoxStyle.DropDownList, Width = 320 };
    readonly ListBox versions = new() { Dock = DockStyle.Fill, IntegralHeight = false };
    readonly Label status = new() { AutoSize = true };
    readonly Label detail = new() { AutoSize = true, MaximumSize = new Size(790, 0) };
    readonly Label message = new() { AutoSize = true, MaximumSize = new Size(800, 0) };
    readonly TextBox device = new() { ReadOnly = true, Width = 260 };
    readonly CheckBox offline = new() { Text = "Use verified local archive", AutoSize = true };
    readonly FlowLayoutPanel actions = new() { AutoSize = true, Dock = DockStyle.Fill };
    readonly CancellationTokenSource lifetime = new();
    /// <summary>
    /// Kept in the same order as the items in versions, so a list index selects the matching
    /// release; it is emptied whenever the product changes.
    /// </summary>
    Release[] releases = Array.Empty<Release>();

    /// <summary>
    /// Products are added to the combo in Settings order, so the combo index is also the Settings
    /// index.
    /// </summary>
    Product Product => home.Settings.Products[products.SelectedIndex];
    /// <summary>
    /// With nothing selected this throws ManagerError, and Do shows its text in the message label.
    /// </summary>
    Release Selected =>
        versions.SelectedIndex < 0 ? throw new ManagerError("Select a release first.") : releases[versions.SelectedIndex];

    internal ManagerWindow(ManagerHome h, Engine e)
    {
        // Every button click goes through Do, so every action blocks the form while it runs and
        // reports failures the same way.
        Button AddButton(string label, Func<Task> fn, FlowLayoutPanel parent)
        {
            var button = new Button { Text = label, AutoSize = true };
            button.Click += async (_, _) => await Do(fn);
            parent.Controls.Add(button);
            return button;
        }

        home = h;
        engine = e;
        Text = "DorvoTix";
        MinimumSize = new Size(690, 470);
        Size = new Size(850, 550);
        StartPosition = FormStartPosition.CenterScreen;
        var layout = new TableLayoutPanel { Dock = DockStyle.Fill, Padding = new Padding(18), ColumnCount = 1, RowCount = 7, AutoScroll = true };
        // Row 3 holds the version list and takes 100 percent of the spare height; the other six
        // rows size to their content.
        for (var r = 0; r < 7; r++)
            layout.RowStyles.Add(new RowStyle(r == 3 ? SizeType.Percent : SizeType.AutoSize, r == 3 ? 100 : 0));
        Controls.Add(layout);

        var top = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        top.Controls.Add(products);
        top.Controls.Add(offline);
        AddButton("Check versions", RefreshList, top);
        layout.Controls.Add(top, 0, 0);
        layout.Controls.Add(status, 0, 1);

        var licence = new FlowLayoutPanel { AutoSize = true, Dock = DockStyle.Fill };
        licence.Controls.Add(new Label { Text = "Device code", AutoSize = true, Margin = new Padding(3, 8, 5, 3) });
        device.Text = h.Device;
        licence.Controls.Add(device);
        AddButton("Enter licence…", async () =>
        {
            using var file = new OpenFileDialog { Filter = "Galdevel activation|*.galdevel-license;*.json|All files|*.*" };
            if (file.ShowDialog(this) != DialogResult.OK) return;
            // Product and the file bytes are read on the UI thread before Task.Run, because the
            // worker must not touch the controls; Disk.Small caps the licence file at 16384 bytes.
            var p = Product;
            var raw = Disk.Small(file.FileName, 16384);
            await Task.Run(() => engine.Activate(p, raw));
            message.Text = "Activated on this device. No connection is needed to keep using it.";
        }, licence);
        layout.Controls.Add(licence, 0, 2);
        layout.Controls.Add(versions, 0, 3);
        layout.Controls.Add(detail, 0, 4);
        layout.Controls.Add(actions, 0, 5);
        layout.Controls.Add(message, 0, 6);

        AddButton("Install selected", () => Apply(false), actions);
        AddButton("Roll back and pin", () => Apply(true), actions);
        AddButton("Download package…", async () =>
        {
            // The product, release and offline choice are captured at click time, before the
            // dialog and the worker run.
            var p = Product;
            var release = Selected;
            var local = offline.Checked;
            using var dialog = new SaveFileDialog { Filter = "Signed package archive|*.zip", FileName = p.Id + "-" + release.Version + ".zip" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            var file = await Task.Run(() => engine.Download(p, release.Version, local, lifetime.Token));
            await Task.Run(() => File.Copy(file, dialog.FileName, true));
            message.Text = "Saved the verified immutable package.";
        }, actions);
        AddButton("Resume automatic updates", async () =>
        {
            var p = Product;
            var outcome = await Task.Run(() => engine.Resume(p));
            message.Text = outcome.Status;
        }, actions);

        foreach (var p in h.Settings.Products) products.Items.Add(p.Name);
        // Clearing releases and the list here stops Selected from returning a release from another
        // product's catalog.
        products.SelectedIndexChanged += (_, _) =>
        {
            releases = Array.Empty<Release>();
            versions.Items.Clear();
            detail.Text = "";
            ShowStatus();
            message.Text = "Check versions to see the current and previous releases.";
        };
        versions.SelectedIndexChanged += (_, _) =>
        {
            if (versions.SelectedIndex >= 0)
            {
                var release = Selected;
                detail.Text = $"{release.Notes}\n{release.Compatibility.Notes} · Reads project schemas through {release.Compatibility.ReadSchema}";
            }
        };
        // Setting index 0 raises SelectedIndexChanged, which fills the status line; ManagerHome
        // has already required at least one product.
        products.SelectedIndex = 0;
        // The catalog loads once the window is visible, and closing the window cancels lifetime so
        // running checks and downloads stop.
        Shown += async (_, _) => await Do(RefreshList);
        FormClosing += (_, _) => lifetime.Cancel();
    }

    void ShowStatus()
    {
        var view = engine.View(Product);
        // A pending recovery is reported ahead of Pinned, and Pinned ahead of automatic updates.
        status.Text = $"{(view.Activated ? "Activated" : "Not activated")}   ·   Installed: {view.Version ?? "none"}   ·   {(view.Recovering ? "Recovery pending" : view.Pinned ? "Pinned" : "Automatic updates on")}";
    }

    async Task RefreshList()
    {
        var p = Product;
        var local = offline.Checked;
        var catalog = await Task.Run(() => engine.Versions(p, local, lifetime.Token));
        // Sorted newest first by Contract.SemVer, so index 0 is the highest version and is
        // selected by default; the Current label comes from comparing the version string with
        // catalog.Latest.
        releases = catalog.Releases.OrderByDescending(r => Contract.SemVer(r.Version)).ToArray();
        versions.Items.Clear();
        foreach (var r in releases)
            versions.Items.Add($"{r.Version}      {r.Date:yyyy-MM-dd}     {(r.Version == catalog.Latest ? "Current release" : "Previous version")}");
        if (releases.Length != 0) versions.SelectedIndex = 0;
        message.Text = "Release catalog verified.";
    }

    async Task Apply(bool rollback)
    {
        var p = Product;
        var release = Selected;
        var view = engine.View(p);
        // lower is true only when something is installed and the chosen release is older, e.g.
        // 2.0.3 chosen over installed 2.1.0; choosing 2.2.0 over 2.1.0 gives false and no prompt.
        var lower = view.Version != null && Contract.SemVer(release.Version) < Contract.SemVer(view.Version);
        if (lower || rollback)
        {
            if (MessageBox.Show(this,
                    $"Pin {p.Name} at {release.Version}? This version reads through project schema {release.Compatibility.ReadSchema}. A newer project might not open. Keep a copy; the manager will not convert it.",
                    "Previous version", MessageBoxButtons.OKCancel, MessageBoxIcon.Warning) != DialogResult.OK)
                return;
        }
        var local = offline.Checked;
        // The acknowledgement argument is true only after the user pressed OK on the warning
        // above; a cancelled warning has already returned.
        var outcome = await Task.Run(() => engine.TryApply(p, release.Version, rollback, lower || rollback, local, lifetime.Token));
        // When the outcome has no message, the chosen version is shown after the status.
        message.Text = outcome.Status + ": " + (outcome.Message ?? release.Version);
    }

    /// <summary>
    /// Disabling the whole form stops a second action from starting while one is awaited.
    /// </summary>
    async Task Do(Func<Task> fn)
    {
        Enabled = false;
        UseWaitCursor = true;
        try
        {
            await fn();
            // The IsDisposed checks cover a window that closed during the await, since the closing
            // handler cancels the running work.
            if (!IsDisposed) ShowStatus();
        }
        catch (Exception error)
        {
            if (!IsDisposed) message.Text = error.Message;
        }
        finally
        {
            if (!IsDisposed) { Enabled = true; UseWaitCursor = false; }
        }
    }
}

static class Program
{
    [STAThread]
    static int Main(string[] args)
    {
        // Decides whether a startup failure also shows a message box, judged from the arguments as
        // given.
        var interactive = args.Length == 0 || args.Contains("ui");
        try
        {
            string? sandbox = null;
            // --sandbox must come first and be followed by its directory; any arguments after
            // those two are read as the command.
            if (args.Length >= 2 && args[0] == "--sandbox")
            {
                sandbox = args[1];
                args = args[2..];
            }
            var home = new ManagerHome(sandbox);
            var engine = new Engine(home);
            if (args.Length == 0 || args.SequenceEqual(new[] {"ui"}))
            {
                ApplicationConfiguration.Initialize();
                Application.Run(new ManagerWindow(home, engine));
                return 0;
            }
            // Main is synchronous for the STA window, so Cli is waited on here, and anything it
            // throws ends in the catch with exit code 1.
            return Cli(home, engine, args).GetAwaiter().GetResult();
        }
        catch (Exception error)
        {
            Console.Error.WriteLine(error.Message);
            if (interactive && Environment.UserInteractive)
                MessageBox.Show(error.Message, "DorvoTix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return 1;
        }
    }

    static async Task<int> Cli(ManagerHome h, Engine e, string[] args)
    {
        var cmd = args[0];
        if (cmd == "device" && args.Length == 1) { Print(new { device = h.Device }); return 0; }
        if (cmd == "status" && args.Length == 1) { Print(h.Settings.Products.Select(e.View).ToArray()); return 0; }
        if (cmd is "sync" or "worker" or "watch")
        {
            // sync and worker take no extra arguments; watch may take an interval only inside a
            // sandbox.
            Contract.Require(args.Length == 1 || (cmd == "watch" && args.Length == 2 && h.Sandbox != null), "Invalid worker options.");
            // The default of 21,600,000 ms is six hours; a value that does not parse throws, which
            // Main reports with exit code 1.
            var interval = args.Length == 2 ? int.Parse(args[1]) : 21_600_000;
            Contract.Require(interval >= 250, "Invalid polling interval.");
            using var cancel = new CancellationTokenSource();
            // Ctrl+C cancels the token rather than ending the process at once, so the loop returns
            // after the current step.
            Console.CancelKeyPress += (_, ev) => { ev.Cancel = true; cancel.Cancel(); };
            do
            {
                var failed = false; var waiting = false;
                foreach (var p in h.Settings.Products)
                {
                    if (cancel.IsCancellationRequested) return 0;
                    // Each product is tried with no chosen version, no rollback, no
                    // acknowledgement and online; one failure is printed and recorded while the
                    // other products still run.
                    try { var o = await e.TryApply(p, null, false, false, false, cancel.Token); Print(o); waiting |= o.Status == "waiting-for-idle"; }
                    catch (Exception error) { failed = true; Print(new Outcome(p.Id, "failed", null, error.Message)); }
                }
                // sync always stops after one pass, worker stops unless some product is waiting
                // for idle, and watch keeps looping; the exit code is 1 when any product failed.
                if (cmd == "sync" || (cmd == "worker" && !waiting)) return failed ? 1 : 0;
                // While a product waits for idle the pause is capped, e.g. a six-hour interval
                // becomes 10,000 ms.
                try { await Task.Delay(waiting ? Math.Min(interval, 10_000) : interval, cancel.Token); } catch (OperationCanceledException) { }
            } while (!cancel.IsCancellationRequested);
            return 0;
        }
        Contract.Require(args.Length >= 2, "Choose a product.");
        var product = h.Product(args[1]);
        var offline = args.Contains("--offline");
        var ack = args.Contains("--ack-state-warning");
        // The two flags are removed so that a holds only the positional arguments after the
        // product id.
        var a = args.Skip(2).Where(s => s is not ("--offline" or "--ack-state-warning")).ToArray();
        switch (cmd)
        {
            case "status" when a.Length == 0: Print(e.View(product)); return 0;
            case "activate" when a.Length == 1: e.Activate(product, Disk.Small(a[0], 16384)); Print(e.View(product)); return 0;
            case "versions" when a.Length == 0: Print(await e.Versions(product, offline)); return 0;
            case "download" when a.Length == 1: Print(new { path = await e.Download(product, a[0], offline) }); return 0;
            // install and rollback share TryApply; only --ack-state-warning supplies the
            // acknowledgement here.
            case "rollback" or "install" when a.Length == 1:
                Print(await e.TryApply(product, a[0], cmd == "rollback", ack, offline)); return 0;
            case "resume" when a.Length == 0: Print(e.Resume(product)); return 0;
            case "recover" when a.Length == 0: Print(e.Recover(product)); return 0;
            case "check-project" when a.Length == 1: Print(new { message = e.CheckProject(product, int.Parse(a[0])) }); return 0;
            default: throw new ManagerError("Unknown command/arguments. Use ui, status, device, activate, versions, download, install, rollback, resume, check-project, recover, sync or worker.");
        }
    }

    /// <summary>
    /// Each result is written as one JSON document per line using the shared Contract.Json options.
    /// </summary>
    static void Print(object value) => Console.WriteLine(JsonSerializer.Serialize(value, Contract.Json));
}

sealed class ManagerHome
{
    internal readonly string User, Root, Device, Sandbox;
    internal readonly Bootstrap Settings;
    internal readonly Uri Feed;
    internal readonly ISignatureVerifier Publisher, Issuer;

    internal ManagerHome(string? sandbox)
    {
        Sandbox = sandbox != null ? Path.GetFullPath(sandbox) : null;
        string settings;
        var localRoot = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (Sandbox != null)
        {
            // The sandbox must be given as a full path and must neither be LocalApplicationData
            // nor lie beneath it; for example, a sandbox inside AppData\Local is rejected.
            Contract.Require(Path.IsPathFullyQualified(sandbox!) && !Disk.Same(Sandbox, localRoot) &&
                !Sandbox.StartsWith(Path.TrimEndingDirectorySeparator(localRoot) + '\\', StringComparison.OrdinalIgnoreCase),
                "Sandbox must be a separate isolated directory.");
            // The marker file may hold at most 128 bytes, and its trimmed text must match exactly.
            Contract.Require(Encoding.UTF8.GetString(Disk.Small(Path.Combine(Sandbox, ".galdevel-test-root"), 128)).Trim() == "galdevel-isolated/1",
                "Missing isolated-root marker.");
            // In a sandbox both the settings and the user tree live inside it; otherwise the
            // settings sit beside the executable and the user tree is LocalApplicationData.
            settings = Path.Combine(Sandbox, "publisher.json");
            User = Path.Combine(Sandbox, "user");
        }
        else { User = localRoot; settings = Path.Combine(AppContext.BaseDirectory, "galdevel-publisher.json"); }
        Contract.Require(File.Exists(settings), "Publisher trust is not configured. No product has been changed.");
        Settings = Contract.Parse<Bootstrap>(Disk.Small(settings));
        Feed = new Uri(Settings.Feed, UriKind.Absolute);
        // The feed must end with a slash and carry no user info, query or fragment; https is
        // always allowed, while a local non-UNC file feed or loopback http is allowed only in a
        // sandbox.
        Contract.Require(Feed.AbsoluteUri.EndsWith('/') && Feed.UserInfo == "" && Feed.Query == "" && Feed.Fragment == "" &&
            (Feed.Scheme == "https" || (Sandbox != null && ((Feed.IsFile && !Feed.IsUnc) ||
                (Feed.Scheme == "http" && Feed.IsLoopback)))),
            "Invalid release feed.");
        // Between 1 and 128 products are allowed, with at least one release key and at least one
        // licence key.
        Contract.Require(Settings.Products is { Length: > 0 and <= 128 } && Settings.ReleaseKeys.Count > 0 && Settings.LicenceKeys.Count > 0,
            "Invalid publisher configuration.");
        var ids = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var claps = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        // Ids and plugin file names must be unique regardless of case; Clap must be a bare .clap
        // file name; the overpass adapter is tied to the one overpass id with Overpass.clap, and
        // every other id must use the clap adapter.
        foreach (var p in Settings.Products)
            Contract.Require(Contract.Id(p.Id) && ids.Add(p.Id) && Contract.Label(p.Name, 96) && Contract.EntryPath(p.Clap) == Path.GetFileName(p.Clap) &&
                p.Clap.EndsWith(".clap", StringComparison.OrdinalIgnoreCase) && claps.Add(p.Clap) &&
                ((p.Adapter == "clap" && p.Id != "audio.galdevel.overpass") ||
                    (p.Adapter == "overpass" && p.Id == "audio.galdevel.overpass" && p.Clap == "Overpass.clap")),
                "Invalid or overlapping product registration.");
        // Release catalogs and licences are checked against different key sets, so a key of one
        // kind cannot sign the other.
        Publisher = new P256Verifier(Settings.ReleaseKeys);
        Issuer = new P256Verifier(Settings.LicenceKeys);
        Root = Path.Combine(User, "Galdevel Audio", "Manager");
        Disk.Dir(Root);
        var idPath = Path.Combine(Root, "device-id");
        // The identity is created only when absent; if the write fails because another process
        // created the file meanwhile, that file is kept.
        if (Disk.Attr(idPath) == null)
            try { Disk.Write(idPath, Encoding.ASCII.GetBytes(Guid.NewGuid().ToString("N"))); }
            catch (IOException) when (File.Exists(idPath)) { }
        // The id is always read back from disk, so both processes in a creation race end up with
        // the same value.
        Device = Encoding.ASCII.GetString(Disk.Small(idPath, 64));
        Contract.Require(Guid.TryParseExact(Device, "N", out _), "Invalid local device identity.");
    }

    /// <summary>
    /// The lookup is case-sensitive, although registration treats ids that differ only in case as
    /// duplicates.
    /// </summary>
    internal Product Product(string id) =>
        Settings.Products.SingleOrDefault(p => p.Id == id) ?? throw new ManagerError("Unknown product.");
    internal string Data(Product p) => Path.Combine(Root, "products", p.Id);
    internal string ScanRoot => Path.Combine(User, "Programs", "Common", "CLAP");
    internal string Scan(Product p) => Path.Combine(ScanRoot, "Galdevel-" + p.Id);
    internal string Runtime(Product p) =>
        p.Adapter == "overpass" ? Path.Combine(User, "Overpass", "sharing") : Path.Combine(Data(p), "runtime");
    internal string RuntimeData => Path.Combine(User, "Overpass", "run");
    /// <summary>
    /// A missing activation file returns false, but a file that fails verification throws instead
    /// of returning false.
    /// </summary>
    internal bool Activated(Product p)
    {
        var path = Path.Combine(Data(p), "activation.json");
        if (Disk.Attr(path) == null) return false;
        VerifyLicence(p, Disk.Small(path));
        return true;
    }

    internal void VerifyLicence(Product p, byte[] raw)
    {
        // The licence must use schema 1, name this product and this device id, and carry a licence
        // id of at most 128 characters.
        var licence = Signed.Read<Licence>(raw, "licence", Issuer);
        Contract.Require(licence.Schema == 1 && licence.Product == p.Id && licence.Device == Device && Contract.Label(licence.LicenceId, 128),
            "Activation does not match this product and device.");
    }
}
