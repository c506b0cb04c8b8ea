using System;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Velnovio.Network
{
    public static class NetworkUtility
    {
        private const string SaltCharacters = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";
        private static int _lastSessionId = 0;

        /// <summary>
        /// Reads the SourceID, which a packet's bytes begin with.
        /// </summary>
        public static int GetSourceID(byte[] buffer)
        {
            return BitConverter.ToInt32(buffer, 0);
        }

        public static string GenerateRandomSaltString(int length)
        {
            byte[] randomBytes = new byte[length];
            using (RNGCryptoServiceProvider random = new RNGCryptoServiceProvider())
            {
                random.GetBytes(randomBytes);
            }

            StringBuilder salt = new StringBuilder(length);
            foreach (byte b in randomBytes)
            {
                salt.Append(SaltCharacters[b % SaltCharacters.Length]);
            }
            return salt.ToString();
        }

        /// <summary>
        /// SHA-256 of the value followed by the salt, as Base64.
        /// </summary>
        public static string OneWayHash(string value, string salt)
        {
            using (SHA256 sha = SHA256.Create())
            {
                return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(value + salt)));
            }
        }

        /// <summary>
        /// A new session id, unique in this process and positive.
        /// </summary>
        public static int GetSessionId()
        {
            return Interlocked.Increment(ref _lastSessionId);
        }
    }
}
