using System.Security.Cryptography;
using System.Text;

namespace BluetoothHandler
{
    public static class Utils
    {
        /// <summary>
        /// Generates an arbitrary length of random bytes and represents them in hex format
        /// </summary>
        /// <param name="length">Desired number of random bytes</param>
        /// <returns>Hex string of resulting data and!!! doubles the length</returns>
        public static string GenerateRandomData(uint length)
        {
            // A length of zero gives an empty string.
            byte[] randData = new byte[length];
            using (var rand = RandomNumberGenerator.Create())
            {
                rand.GetBytes(randData);//generate the randon data
            }

            // Each byte becomes two lowercase hex digits, so 6 bytes give 12 characters.
            var sb = new StringBuilder();
            foreach (byte b in randData)
            {
                sb.AppendFormat("{0:x2}", b);
            }
            return sb.ToString();
        }
    }
}
