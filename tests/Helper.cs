/*
 * Runs a built helper under mono from the repository root, found once by searching upward for
 * KzTools.slnx, with optional stdin text and environment overrides, and returns its exit code,
 * stdout and stderr.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;

// Starts a built helper as the desktop app does: `mono bin/NAME.exe ...`, reading its exit code,
// stdout and stderr.
static class Helper
{
    public static readonly string Root = FindRoot();

    static string FindRoot()
    {
        var dir = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(dir, "KzTools.slnx"))) dir = Path.GetDirectoryName(dir)!;
        return dir;
    }

    public static (int Code, string Out, string Err) Run(string exe, string[] args,
        string? input = null, IDictionary<string, string?>? env = null)
    {
        var start = new ProcessStartInfo("mono") { WorkingDirectory = Root, RedirectStandardInput = true,
            RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine("bin", exe + ".exe"));
        foreach (var a in args) start.ArgumentList.Add(a);
        foreach (var e in env ?? new Dictionary<string, string?>()) start.Environment[e.Key] = e.Value;
        using var p = Process.Start(start)!;
        if (input != null) p.StandardInput.Write(input);
        // Stdin is closed even without input, so a helper that reads an answer meets end of input
        // instead of waiting.
        p.StandardInput.Close();
        // Stderr drains asynchronously while stdout is read, so a full stderr pipe can't stall the
        // child.
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        return (p.ExitCode, output, err.Result);
    }
}
