/*
 * Contract for reading and writing one LicenseRecord, both synchronously.
 */
namespace CyreRa.Windows.Infrastructure.Licensing;

public interface ILicenseStore
{
    LicenseRecord Read();
    void Write(LicenseRecord record);
}
