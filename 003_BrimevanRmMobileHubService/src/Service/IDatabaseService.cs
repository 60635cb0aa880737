namespace Brimevan.Rm.MobileHub.Service.Service
{
    /// <summary>
    /// Marker interface for DatabaseService; it declares no members yet.
    /// </summary>
    public interface IDatabaseService
    {
    }
}
