/*
 * Encrypts and decrypts strings with one process-wide AES key held in static state. The public
 * AESEncrypt and AESDecrypt overloads install DefaultKey when no key is set. They then pick one of
 * two private schemes by IsRgbIVAES: CBC with a fixed IV, or ECB with zero padding. Ciphertext
 * travels as Base64, and failures become null or an empty string instead of exceptions. The same
 * flag value must be used to decrypt as to encrypt.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace SecurityLib
{
    public static class AESManage
    {
        //默认密钥PassKey
        public static string DefaultKey = "<AES_DEFAULT_KEY>";

        /// <summary>
        /// Shared by every call in the process; while it is null, the public methods fall back to
        /// DefaultKey.
        /// </summary>
        private static byte[] _aesKey;

        private static bool _isRgbIVAES = false;
        public static bool IsRgbIVAES
        {
            set { _isRgbIVAES = value; }
            get { return _isRgbIVAES; }
        }

        public static byte[] AesKey
        {
            get { return _aesKey; }
            set { _aesKey = value; }
        }

        /// <summary>
        /// Its UTF-8 bytes serve as the CBC initialisation vector, so they must come to 16 bytes,
        /// the AES block size, or creating the transform fails.
        /// </summary>
        private static string IV
        {
            get { return "IV_PLACEHOLDER16"; }
        }

        //密钥长度为32位的密钥      32Bytes->256Bits
        public static void SetAESPasswordKey(string passKey)
        {
            // A null or empty key leaves any previously set key in place.
            if (string.IsNullOrEmpty(passKey))
                return;
            if(passKey.Length > 32)
            {
                // Each character yields at least one UTF-8 byte, so cutting to 32 characters and
                // then taking 32 bytes leaves exactly 32 bytes, even with multi-byte characters.
                AesKey = UTF8Encoding.UTF8.GetBytes(passKey.Substring(0, 32)).Take(32).ToArray();
                return;
            }
            var srcKeyBytes = UTF8Encoding.UTF8.GetBytes(passKey);
            if (srcKeyBytes == null) return;
            // Shorter keys are zero-padded, e.g. "abc" gives its 3 bytes followed by 29 zero
            // bytes. A key of up to 32 characters that encodes to more than 32 bytes keeps only
            // its first 32.
            AesKey = new byte[32];
            for (var i = 0; i < 32; ++i)
            {
                if (i < srcKeyBytes.Length)
                    AesKey[i] = srcKeyBytes[i];
                else
                    AesKey[i] = 0;
            }
        }
        
        #region 新版AES算法
        //新加密算法，使用为生成密钥指定偏移值的算法
        private static string AESRgbIVDecrypt(string encryptStr)
        {
            byte[] keyArray = Encoding.UTF8.GetBytes(IV);
            byte[] byteEncryptStr = Convert.FromBase64String(encryptStr);
            string retStr = null;
            // Rijndael.Create defaults to CBC with PKCS7 padding, so the ciphertext must be whole
            // 16-byte blocks with valid padding or the flush throws.
            var rm = Rijndael.Create();
            using (var mStream = new MemoryStream())
            {
                using (
                    var cStream = new CryptoStream(mStream,
                        rm.CreateDecryptor(AesKey, keyArray),
                        CryptoStreamMode.Write))
                {
                    cStream.Write(byteEncryptStr, 0, byteEncryptStr.Length);
                    // Flushing writes the final padded block, so the buffer is read only after it.
                    cStream.FlushFinalBlock();
                    retStr = Encoding.UTF8.GetString(mStream.ToArray());
                }
            }
            rm.Clear();
            return retStr;
        }

        private static string AESRgbIVEncrypt(string plainStr)
        {
            byte[] keyArray = Encoding.UTF8.GetBytes(IV);
            byte[] byteStr = Encoding.UTF8.GetBytes(plainStr);
            string retStr = null;
            var rm = Rijndael.Create();
            using (var mStream = new MemoryStream())
            {
                using (
                    var cStream = new CryptoStream(mStream,
                        rm.CreateEncryptor(AesKey, keyArray),
                        CryptoStreamMode.Write))
                {
                    cStream.Write(byteStr, 0, byteStr.Length);
                    cStream.FlushFinalBlock();
                    retStr = Convert.ToBase64String(mStream.ToArray());
                }
            }
            rm.Clear();
            return retStr;
        }
        #endregion

        #region 原始AES算法
        //--------------------top: 原始方法------------------------
        //原始加密方法(仅支持32字节密钥)
        private static string AESEncrypt(string toEncrypt)
        {
            // These checks throw rather than return null; the public overload catches them, so
            // empty input ends up as null or an empty string there.
            string ret = "";
            if (AesKey == null)
                throw new System.Exception("AES Encrypt Key Is Null.");
            if(AesKey.Length!=32)
                throw new System.Exception("AES Encrypt Key Is Invalid.");
            if (string.IsNullOrEmpty(toEncrypt))
                throw new System.Exception("AES Encrypt Content Is Null.");
            //---------------- 入参合法性判断 ---------------------

            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = AesKey;
            rDel.Mode = CipherMode.ECB;  //ECB 256位加密
            // Zero padding extends the bytes to a multiple of 16, e.g. 5 bytes become one block
            // (24 Base64 characters); AESDecrypt leaves these zeros for the caller to strip.
            rDel.Padding = PaddingMode.Zeros;
            try
            {
                byte[] inputArray = UTF8Encoding.UTF8.GetBytes(toEncrypt);
                ICryptoTransform cTransform = rDel.CreateEncryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                ret = Convert.ToBase64String(resultArray, 0, resultArray.Length);
            }
            catch(Exception)
            {
                ret = null;
            }
            return ret;
        }

        //原始解密方法(仅支持32字节密钥)
        private static string AESDecrypt(string toDecrypt)
        {
            string ret = "";
            if(AesKey == null)
                throw new System.Exception("AES Decrypt Key Is Null.");
            if(AesKey.Length!=32)
                throw new System.Exception("AES Decrypt Key Is Invalid.");
            if(string.IsNullOrEmpty(toDecrypt))
                throw new System.Exception("AES Decrypt Content Is Null.");
            //--------- 入参合法性判断 ------------
            
            RijndaelManaged rDel = new RijndaelManaged();
            rDel.Key = AesKey;
            rDel.Mode = CipherMode.ECB;  //ECB 256位加密
            // The zero bytes added by AESEncrypt come back as NUL characters. The decoded input
            // must be a multiple of 16 bytes.
            rDel.Padding = PaddingMode.None;
            
            try
            {
                byte[] inputArray = Convert.FromBase64String(toDecrypt);
                ICryptoTransform cTransform = rDel.CreateDecryptor();
                byte[] resultArray = cTransform.TransformFinalBlock(inputArray, 0, inputArray.Length);
                ret =  UTF8Encoding.UTF8.GetString(resultArray);
            }
            catch(Exception)
            {
                // Bad Base64 or a wrong block length yields an empty string here, whereas the
                // encrypt side yields null.
                ret = "";
            }
            return ret;
        }
        
        //--------------------bottom: 原始方法------------------------
        #endregion
        
        /// <summary>
        /// AES加密
        /// </summary>
        /// <param name="plainStr">未加密的数据</param>
        /// <returns>加密后的数据</returns>
        public static string AESEncrypt(string plainStr, bool returnNull)
        {
            string ret = "";
            try
            {
                // A key set later through SetAESPasswordKey replaces this default for all later
                // calls.
                if (AesKey == null)
                    SetAESPasswordKey(DefaultKey);
                if (IsRgbIVAES)
                    ret = AESRgbIVEncrypt(plainStr);
                else
                    ret = AESEncrypt(plainStr);
            }
            catch (Exception)
            {
                ret = null;
            }
            // With returnNull false, a failure cannot be told apart from an empty result.
            return returnNull ? ret : (ret ?? string.Empty);
        }
        
        /// <summary>
        /// AES解密
        /// </summary>
        /// <param name="encryptStr">已加密的字符串</param>
        /// <returns>解密出的原始字符串</returns>
        public static string AESDecrypt(string encryptStr,bool returnNull)
        {
            string ret = "";
            try
            {
                if (AesKey == null)
                    SetAESPasswordKey(DefaultKey);
                if (IsRgbIVAES)
                    ret = AESRgbIVDecrypt(encryptStr);
                else
                    ret = AESDecrypt(encryptStr);
                // Removes every NUL, not only trailing padding, so plaintext containing NUL
                // characters comes back altered.
                if (!string.IsNullOrEmpty(ret))
                    ret = ret.Replace("\0", "");
            }
            catch (Exception)
            {
                ret = null;
            }
            return returnNull ? ret : (ret ?? string.Empty);
        }
    }
}
