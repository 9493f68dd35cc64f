/*
 * Lists where an item can be sent: by email or to Twitter.
 */
namespace SyvoRia
{
   public enum SendDestination { Email, Twitter }
}
