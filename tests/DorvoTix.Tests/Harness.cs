using System.Diagnostics;
using System.Reflection;
using System.Text.Json;
using DorvoTix;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DorvoTix.Tests;

/// <summary>A sandbox made by stubs/publisher.py, and the program's Main run over it.</summary>
internal sealed class Sandbox : IDisposable
{
    internal static readonly string Repo =
        Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "..", "..", "..", "..", ".."));
    internal const string Alpha = "audio.galdevel.alpha";
    internal readonly string Dir = Path.Combine(Path.GetTempPath(), "dorvotix-" + Guid.NewGuid().ToString("N"));

    internal Sandbox(string extra = null, params string[] products)
    {
        Publisher($"init \"{Dir}\" {(products.Length > 0 ? string.Join(" ", products) : Alpha + ":Alpha:Alpha.clap audio.galdevel.beta:Beta:Beta.clap")} {extra}");
    }

    internal static string Publisher(string arguments)
    {
        var psi = new ProcessStartInfo("python3", $"\"{Path.Combine(Repo, "stubs", "publisher.py")}\" {arguments}")
            { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using var process = Process.Start(psi)!;
        var output = process.StandardOutput.ReadToEnd();
        var error = process.StandardError.ReadToEnd();
        process.WaitForExit();
        Assert.True(process.ExitCode == 0, error);
        return output;
    }

    /// <summary>Publishes a release whose files are given as name and text pairs.</summary>
    internal void Release(string product, string version, params (string Name, byte[] Bytes)[] files)
    {
        var src = Path.Combine(Dir, "src-" + version);
        foreach (var (name, bytes) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(src, name))!);
            File.WriteAllBytes(Path.Combine(src, name), bytes);
        }
        Publisher($"release \"{Dir}\" {product} {version} \"{src}\"");
    }

    internal (int Code, string Out, string Error) Run(params string[] command)
    {
        string[] args = ["--sandbox", Dir, .. command];
        return Main(args);
    }

    internal static (int Code, string Out, string Error) Main(string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        var (oldOut, oldError) = (Console.Out, Console.Error);
        Console.SetOut(output);
        Console.SetError(error);
        try
        {
            var code = (int)typeof(ManagerHome).Assembly.EntryPoint!.Invoke(null, [args])!;
            return (code, output.ToString(), error.ToString().Trim());
        }
        finally { Console.SetOut(oldOut); Console.SetError(oldError); }
    }

    internal JsonElement Json(params string[] command)
    {
        var (code, output, error) = Run(command);
        Assert.True(code == 0, error);
        return JsonDocument.Parse(output).RootElement;
    }

    internal ManagerHome Home => new(Dir);

    public void Dispose()
    {
        try { Directory.Delete(Dir, true); } catch (IOException) { }
    }
}
