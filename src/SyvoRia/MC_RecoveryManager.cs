/*
 * Both static members, Init and FixDataIfNeeded, have empty bodies and return at once.
 */
namespace SyvoRia
{
    internal class MC_RecoveryManager
    {
        public static void Init()
        {
        }

        public static void FixDataIfNeeded()
        {
        }
    }
}
