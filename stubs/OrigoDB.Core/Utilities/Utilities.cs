// Stand-in for the OrigoDB.Core engine library (no registry serves it): salted password hashes
// and a socket liveness check.
using System;
using System.Linq;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;

namespace OrigoDB.Core.Utilities
{
    public static class HashUtility
    {
        /// <summary>Base64 of a random salt of saltLength bytes followed by SHA-256(salt + text).</summary>
        public static string CreateHashWithRandomSalt(string text, int saltLength)
        {
            var salt = new byte[saltLength];
            using (var random = new RNGCryptoServiceProvider()) random.GetBytes(salt);
            return Convert.ToBase64String(salt.Concat(Hash(salt, text)).ToArray());
        }

        public static bool Verify(string text, string hash, int saltLength)
        {
            var bytes = Convert.FromBase64String(hash);
            var salt = bytes.Take(saltLength).ToArray();
            return Hash(salt, text ?? "").SequenceEqual(bytes.Skip(saltLength));
        }

        private static byte[] Hash(byte[] salt, string text)
        {
            using (var sha = SHA256.Create())
                return sha.ComputeHash(salt.Concat(Encoding.UTF8.GetBytes(text)).ToArray());
        }
    }

    public static class SocketExtensions
    {
        /// <summary>False once the peer has closed the connection or the socket is broken.</summary>
        public static bool IsConnected(this Socket socket)
        {
            try
            {
                return !(socket.Poll(1000, SelectMode.SelectRead) && socket.Available == 0);
            }
            catch (SocketException) { return false; }
            catch (ObjectDisposedException) { return false; }
        }
    }
}
