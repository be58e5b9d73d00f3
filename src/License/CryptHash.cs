/*
 * Returns the 16-byte MD5 of a string, taken over its bytes in the platform default encoding,
 * which can differ between machines.
 */
using System.Text;
using System.Security.Cryptography;

namespace ZalriTra.Caldavio.License {
    class CryptHash {
        internal static byte[] Hash(string data) {
            MD5CryptoServiceProvider md5CSP = new MD5CryptoServiceProvider();
            byte[] dataByte = System.Text.Encoding.Default.GetBytes(data);
            return md5CSP.ComputeHash(dataByte);
        }
    }
}
