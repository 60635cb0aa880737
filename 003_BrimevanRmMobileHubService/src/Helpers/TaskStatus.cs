/*
 * Five task states valued 0 to 4 in the order declared, so Started is the default.
 */
namespace Brimevan.Rm.MobileHub.Service.Helpers;
public enum TaskStatus { Started, InProgress, Completed, Failed, Cancelled }
