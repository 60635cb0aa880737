/*
 * Compile-time constants for the application name, version and company; callers embed these values
 * when they are built.
 */
namespace Brimevan.Rm.MobileHub.Service.Constants;

public static class AppConstants
{
    public const string AppName = "BRIMEVAN RetailManager Mobile Hub Service";
    public const string Version = "1.0.0";
    public const string CompanyName = "BRIMEVAN Pty Ltd";
}
