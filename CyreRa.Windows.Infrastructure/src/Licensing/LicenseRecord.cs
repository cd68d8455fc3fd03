namespace CyreRa.Windows.Infrastructure.Licensing;

/// <summary>
/// Device is the id this installation activates with; Activation is what the licence service
/// answered to an accepted code, and empty until one was accepted.
/// </summary>
public sealed record LicenseRecord(string Device = "", string Activation = "")
{
    public bool Activated => Activation.Length > 0;
}

public sealed class LicenseException(string code) : Exception(code)
{
    public string Code { get; } = code;
}
