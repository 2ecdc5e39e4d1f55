/*
 * Checks whether the signer certificate of a signed file has a subject containing a given name,
 * and logs mismatches and errors through LogLib.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using LogLib;

namespace SecurityLib
{
    public class Signature
    {
        public static bool CheckNameOfSigner(string filePath, string SignerName)
        {
            bool result = false;
            try
            {
                //获取数字证书
                X509Certificate cert = X509Certificate.CreateFromSignedFile(filePath);
                //判断当前文件的签名中是否包含有宿主的Subject名称。
                if (cert != null)
                {
                    // Contains is an ordinal substring test, so "Foo" matches a subject of "CN=Foo
                    // Ltd"; a null SignerName throws and is caught below.
                    if (cert.Subject.Contains(SignerName))
                    {
                        result = true; // 正常的
                    }
                    else
                    {
                        LogMessager.WriteInfo("File Path:" + filePath + "\r\nSigner:" + SignerName + "\r\nSigned not equal.");
                        result = false; // 被盗版
                    }
                }
                return result;
            }
            catch (Exception ex)
            {
                // An unsigned or unreadable file makes CreateFromSignedFile throw and ends here,
                // so the method returns false.
                LogMessager.Write(string.Format("StackTrace:{0}---Message:{1}", ex.StackTrace, ex.Message), LogMessager.LogMessageType.ERROR);
            }
            return result;
        }
    }
}
