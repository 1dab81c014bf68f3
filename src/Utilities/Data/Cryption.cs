/*
 * The format of the user save file: the data encrypted with AES (CBC, PKCS7 padding) under the
 * fixed key and IV below.
 */
using System.Security.Cryptography;
using System.Text;

namespace Assets.Utilities.Data
{
    public static class Cryption
    {
        private static readonly byte[] Key = Encoding.ASCII.GetBytes("LornetiaUserDataEncryptionKey256");
        private static readonly byte[] Iv = Encoding.ASCII.GetBytes("LornetiaUserData");

        public static byte[] Encrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                return aes.EncryptCbc(data, Iv);
            }
        }

        public static byte[] Decrypt(byte[] data)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Key;
                return aes.DecryptCbc(data, Iv);
            }
        }
    }
}
