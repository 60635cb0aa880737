/*
 * Seven log levels; Request, Response and Timing come after Error and take the values 4 to 6.
 */
namespace Brimevan.Rm.MobileHub.Service.Helpers;
public enum LogLevel { Debug, Information, Warning, Error, Request, Response, Timing }
