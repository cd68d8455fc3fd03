using CyreRa.Windows.Core;

namespace CyreRa.Windows.Infrastructure;

/// <summary>Parses complete command output without inferring sandbox state from absence.</summary>
public static class SandboxOutput
{
    /// <summary>Parses the fixed process-list contract: an exact nonnegative count followed by unique decimal positive PIDs.</summary>
    /// <param name="output">Decoded process-list output.</param>
    /// <returns>The unique process identifiers in output order.</returns>
    public static IReadOnlyList<int> ParsePids(string output)
    {
        // Blank lines are dropped and every line is trimmed, so "2\n\n 14 \n15\n" parses as a
        // count of 2 followed by PIDs 14 and 15.
        var lines = output.Split(["\r\n", "\n", "\r"], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // The header must equal the number of PID lines exactly, so truncated or padded output is
        // rejected rather than read as fewer processes.
        if (lines.Length == 0 ||
            !int.TryParse(lines[0], out var count) ||
            count < 0 ||
            count != lines.Length - 1)
        {
            throw new ProbeException("invalid_pid_output");
        }
        var values = new List<int>();
        foreach (var line in lines.Skip(1))
        {
            // Zero, negative, non-decimal or repeated PIDs fail the whole parse; no partial list
            // is ever returned.
            if (!int.TryParse(line, out var value) || value <= 0 || values.Contains(value))
            {
                throw new ProbeException("invalid_pid_output");
            }
            values.Add(value);
        }
        return values;
    }
}
