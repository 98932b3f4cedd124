using System.Diagnostics;
using Xunit;

public sealed class ExampleTests
{
    /// <summary>
    /// Quitting ends the manager for the rest of the process, so the example quits in a process of
    /// its own.
    /// </summary>
    [Fact]
    public void AfterQuitTheManagerAnswersDefaults()
    {
        var example = typeof(Program).Assembly.Location;
        var start = new ProcessStartInfo("dotnet", $"\"{example}\"") { RedirectStandardOutput = true };
        using var process = Process.Start(start);
        var lines = process.StandardOutput.ReadToEnd().TrimEnd().Split('\n');
        process.WaitForExit();

        Assert.Equal(0, process.ExitCode);
        Assert.Equal("after quit: IndexOf(Kerb) 0", lines[^2].TrimEnd());
        Assert.Equal("after quit: Get(\"Asphalt\") null", lines[^1].TrimEnd());
    }
}
