/*
 * The four Windows push notification kinds: badge, tile, toast and raw.
 */
namespace Welronix.Remote.Messaging
{
    public enum WindowsNotificationType {
        Badge, 
        Tile, 
        Toast, 
        Raw
    }
}
