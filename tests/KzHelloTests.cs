/*
 * Runs kzhello with WINDOWS_HELLO set to the stub device's availability and an optional stdin
 * answer, and checks exit codes: check gives 0 when available and 1 when not; verify gives 0 for
 * y, 2 for n and 3 with no answer.
 */
using System.Collections.Generic;
using Xunit;

public class KzHelloTests
{
    static int Run(string? device, string? answer, params string[] args) =>
        Helper.Run("kzhello", args, answer, new Dictionary<string, string?> { ["WINDOWS_HELLO"] = device }).Code;

    [Fact]
    public void CheckTellsWhetherHelloCanBeUsed()
    {
        Assert.Equal(0, Run("Available", null, "check"));
        Assert.Equal(1, Run(null, null, "check"));
    }

    [Fact]
    public void VerifyAnswersByExitCode()
    {
        Assert.Equal(0, Run("Available", "y\n", "verify"));
        Assert.Equal(2, Run("Available", "n\n", "verify"));
        Assert.Equal(3, Run("Available", null, "verify"));
        // An unusable window argument also exits 2, even though the answer is y.
        Assert.Equal(2, Run("Available", "y\n", "verify", "not-a-window", "text"));
    }

    [Fact]
    public void VerifyShowsTheGivenText()
    {
        var (code, _, err) = Helper.Run("kzhello", new[] { "verify", "0", "Unlock the vault" }, "y\n",
            new Dictionary<string, string?> { ["WINDOWS_HELLO"] = "Available" });
        Assert.Equal(0, code);
        Assert.Equal("Unlock the vault", err.Trim());
    }
}
