using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace QuaroVex.Core.Legacy
{
    /// <summary>
    /// The id this computer is known by to the web service: a hash of facts of the machine that
    /// don't change between calls or runs.
    /// </summary>
    public static class LegacyHardwareId
    {
        public static string GetID()
        {
            var facts = string.Join("|", Environment.MachineName, Environment.ProcessorCount,
                Environment.Is64BitOperatingSystem, Environment.OSVersion.Platform);
            using (var sha = SHA256.Create())
            {
                var hash = sha.ComputeHash(Encoding.UTF8.GetBytes(facts));
                var hex = string.Concat(hash.Take(10).Select(b => b.ToString("X2")));
                return string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 4, 4)));
            }
        }
    }
}
