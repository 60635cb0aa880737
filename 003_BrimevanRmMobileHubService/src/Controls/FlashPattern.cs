/*
 * Five named flash styles, valued 0 to 4, with Blink as the default.
 */
namespace Brimevan.Rm.MobileHub.Service.Controls;
public enum FlashPattern { Blink, Pulse, Breathe, Rapid, Heartbeat }
