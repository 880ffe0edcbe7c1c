/*
 * The receiver's hardware controls and the display modes it can be in.
 */
namespace MisaDex.Gameplay.Receiver;

public enum ReceiverHardwareControl
{
    Link,
    Ticket,
    Fault,
}

public enum ReceiverHardwareMode
{
    Default,
    Standby,
    Incoming,
    Image,
    Video,
    Model,
}
