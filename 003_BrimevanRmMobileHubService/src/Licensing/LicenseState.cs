/*
 * Five license states; Licensed is value 0 and is therefore the default of an unset field.
 */
namespace Brimevan.Rm.MobileHub.Service.Licensing;

public enum LicenseState
{
    Licensed,
    Trial,
    Expired,
    Suspended,
    Invalid
}
