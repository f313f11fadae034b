using System.Diagnostics;

namespace PrivaDor.Stubs;

/// <summary>Runs the Debian tools the stand-ins hand their work to (apertium, pocketsphinx).</summary>
public static class ProcessRunner
{
    public static async Task<string> RunAsync(string file, string[] args, string? input, CancellationToken ct)
    {
        var start = new ProcessStartInfo(file)
        {
            RedirectStandardInput = input != null,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (var arg in args) start.ArgumentList.Add(arg);

        using var process = Process.Start(start)!;
        var output = process.StandardOutput.ReadToEndAsync();
        var errors = process.StandardError.ReadToEndAsync();
        if (input != null)
        {
            await process.StandardInput.WriteAsync(input);
            process.StandardInput.Close();
        }
        try
        {
            await process.WaitForExitAsync(ct);
        }
        catch (OperationCanceledException)
        {
            process.Kill(true);
            throw;
        }
        await errors;
        return (await output).Trim();
    }
}
