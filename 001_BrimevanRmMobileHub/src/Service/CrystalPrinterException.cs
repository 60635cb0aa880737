namespace Brimevan.Rm.MobileHub.Service;

/// <summary>
///     The chosen printer cannot take a print from here. The Crystal program reports it with the
///     "printer" kind rather than as a Crystal error.
/// </summary>
public sealed class CrystalPrinterException : Exception
{
    public CrystalPrinterException(string message) : base(message)
    {
    }
}
