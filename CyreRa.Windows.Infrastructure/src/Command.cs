namespace CyreRa.Windows.Infrastructure;

/// <summary>
/// Arguments stay separate and are never joined into one command line, so no value is reparsed
/// by a shell.
/// </summary>
public sealed record Command(string Executable, IReadOnlyList<string> Arguments);
public sealed record CommandResult(string Output);
