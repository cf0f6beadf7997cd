/*
 * Shutdown has an empty body, so calling it changes nothing.
 */
namespace StickHead
{
    internal static class Net
    {
        public static void Shutdown()
        {
        }
    }
}
