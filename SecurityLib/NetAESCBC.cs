/*
 * Encrypts and decrypts byte arrays with AES-CBC using a key and IV fixed at construction. Each
 * call builds a fresh transform, so every call starts again from that IV.
 */
using System.Security.Cryptography;

namespace SecurityLib
{
    public class NetAESCBC
    {
        private RijndaelManaged aes_global;
        /// <summary>
        /// A 16-byte zeroed array that callers can pass as the IV.
        /// </summary>
        public static byte[] ZERO_IV = new byte[16];
        public NetAESCBC(byte[] key, byte[] iv)
        {
            aes_global = new RijndaelManaged();
            aes_global.Key = key;
            aes_global.IV = iv;
        }

        public byte[] EncryptCBC(byte[] bsFile, int leng = 0)//加密字节数组
        {
            aes_global.Mode = CipherMode.CBC;
            // Without padding, the input length must be a multiple of 16 bytes or
            // TransformFinalBlock throws.
            aes_global.Padding = PaddingMode.None;
            using (ICryptoTransform transform = aes_global.CreateEncryptor())
                return transform.TransformFinalBlock(bsFile, 0, bsFile.Length);
        }

        public byte[] DecryptCBC(byte[] bsFile, int leng = 0)//解密字节数组
        {
            aes_global.Mode = CipherMode.CBC;
            aes_global.Padding = PaddingMode.None;
            using (ICryptoTransform transform = aes_global.CreateDecryptor())
                return transform.TransformFinalBlock(bsFile, 0, bsFile.Length);
        }
    }
}
