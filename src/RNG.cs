/*
 * Builds hyphen-joined uppercase hex identifiers from cryptographic random bytes and a shared call
 * counter, with the long form prefixed by UTC ticks. Both methods take one lock, so counter
 * updates do not interleave.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System;
using System.Security;
using System.Numerics;

namespace OpenGLBrickPile
{
    class RNG
    {
        /// <summary>
        /// Shared by both methods and changed only under _lock; it forms the last segment of each
        /// string.
        /// </summary>
        private static int _counter = 0;
        private static readonly object _lock = new object();

        public static string random()
        {
            lock (_lock)
            {
                _counter++;
                long timestamp = DateTime.UtcNow.Ticks;
                byte[] buffer = new byte[8];
                using (var cryptoProvider = new RNGCryptoServiceProvider())
                {
                    cryptoProvider.GetBytes(buffer);
                }
                // A set top bit gives a negative long, which X prints as sixteen two's-complement
                // digits.
                long entropy = BitConverter.ToInt64(buffer, 0);
                return $"{timestamp:X}-{entropy:X}-{_counter:X}";
            }
        }
        public static string randomshort()
        {
            lock (_lock)
            {
                _counter++;
                byte[] buffer = new byte[2];
                using (var cryptoProvider = new RNGCryptoServiceProvider())
                {
                    cryptoProvider.GetBytes(buffer);
                }
                uint entropy = BitConverter.ToUInt16(buffer, 0);
                return $"{entropy:X}-{_counter:X}";
            }
        }
    }
}
