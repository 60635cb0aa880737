using System;

namespace Brimevan.Rm.MobileHub.Service.Helpers;

/// <summary>
/// Thrown when a shopfront database cannot be had in time; the controller answers 503.
/// </summary>
public class DatabaseBusyException : Exception
{
    public DatabaseBusyException(string message) : base(message)
    {
    }
}
