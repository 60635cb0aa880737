/*
 * Row shape for DataEntities: an integer key plus a required string value.
 */
namespace Brimevan.Rm.MobileHub.Service.Db;

public class DataEntity
{
    public int Id { get; set; }
    public required string Value { get; set; }
}
