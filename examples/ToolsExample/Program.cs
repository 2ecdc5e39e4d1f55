using System;
using System.IO;
using FileLib;
using SecurityLib;
using SerializerLib;
using ZipLib;

namespace ToolsExample
{
    /// <summary>
    /// Calls a few of the tool libraries on files it makes under the temp folder and prints what
    /// they give.
    /// </summary>
    internal static class Program
    {
        private static void Main()
        {
            string work = Path.Combine(Path.GetTempPath(), "tools-example");
            FileUtil.TryDeleteFolder(work);
            string source = FileUtil.CreateFolder(work, "source");
            File.WriteAllText(Path.Combine(source, "notes.txt"), "zipped and unzipped");

            // MakeZipFile takes drive or UNC style paths; under Mono with MONO_IOMAP=all
            // "\\tmp\..." is /tmp/...
            string windowsWork = @"\\tmp\tools-example";
            int zipped = ZipClass.MakeZipFile(new[] { windowsWork + @"\source", windowsWork + @"\source\notes.txt" }, windowsWork + @"\source.zip", 9, "secret", "example");
            int unzipped = ZipClass.UnMakeZipFolder(Path.Combine(work, "source.zip"), Path.Combine(work, "unzipped"), "secret");
            Console.WriteLine("zip: {0}, unzip: {1}, content: {2}", zipped, unzipped, File.ReadAllText(Path.Combine(work, "unzipped", "source", "notes.txt")));

            string secret = AESManage.AESEncrypt("hello device", false);
            Console.WriteLine("encrypted: {0}", secret);
            Console.WriteLine("decrypted: {0}", AESManage.AESDecrypt(secret, false));

            Console.WriteLine("clean name: {0}", FileUtil.CorrectFileName("my:photo?<1>.jpg"));

            string json = SerializerHelper.SerializerObject(new { Name = "iPhone", Battery = 80 });
            Console.WriteLine("json: {0}", json);
        }
    }
}
