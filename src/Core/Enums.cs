/*
 * Shared enums: realtime connection state and the kind of notification.
 */
namespace Ralverio.Core
{
    public enum ConnState { Disconnected, Connecting, Connected }
    public enum NotifyKind { Waiter, Bill, Order }
}
