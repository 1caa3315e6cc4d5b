internal partial class Program
{
    internal static bool IsWindowsServiceArgument(string? argument)
    {
        // Null stays null after the conditional trim and matches none of the three spellings, so
        // it returns false; the comparison ignores case and surrounding spaces.
        var trimmed = argument?.Trim();
        return string.Equals(trimmed, "--windows-service", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(trimmed, "/windows-service", StringComparison.OrdinalIgnoreCase) ||
               string.Equals(trimmed, "--run-as-service", StringComparison.OrdinalIgnoreCase);
    }
}
