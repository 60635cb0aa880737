/*
 * Status given to callers: Licensed and Trial permit writes, while Expired, Invalid and Suspended
 * are read-only.
 */
namespace Brimevan.Rm.MobileHub.Service.Licensing;

public record LicenseStatus(LicenseState State, int DaysRemaining, string Code = "", string Detail = "")
{
    public bool CanWrite => State == LicenseState.Licensed || State == LicenseState.Trial;
    public bool IsReadOnly => State == LicenseState.Expired || State == LicenseState.Invalid || State == LicenseState.Suspended;
}
