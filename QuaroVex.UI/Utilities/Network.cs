/*
 * Asks WinINet's InternetGetConnectedState whether the machine reports a connection, discarding
 * its flags output and returning only the boolean result.
 */
using System.Runtime.InteropServices;

namespace QuaroVex.UI.Utilities
{
    public static class Network
    {
        [DllImport("wininet.dll")]
        private static extern bool InternetGetConnectedState(out int description, int reservedValue);

        public static bool IsInternetAvailable()
        {
            if (!InternetGetConnectedState(out var description, 0)) return false;
            return true;
        }
    }
}
