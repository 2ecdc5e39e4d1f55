/*
 * Fetches files from a connected device through its file relay service. The constructor connects,
 * starts a session and starts the service, and records success in FileRelayStatus. GetFiles then
 * sends one length-prefixed XML plist naming the sources and reads a length-prefixed plist reply.
 * If that reply holds no Error key, it streams all remaining bytes from the connection into a
 * local file. SendXMLReques must succeed before ReadXMLReply, and both share the single service
 * connection in socket_fd.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using LogLib;
using PlistLib;


namespace IPhoneConnector
{
    public class FileRelayService
    {
        public bool FileRelayStatus
        {
            get
            {
                return _fileRelayStatus;
            }
            set
            {
                _fileRelayStatus = value;
            }
        }
        /// <summary>
        /// Set by GetFiles on entry and cleared only by the constructor, so after the first
        /// GetFiles call every later call on the same instance returns false at once.
        /// </summary>
        public bool Used
        {
            get
            {
                return _used;
            }
            set
            {
                _used = value;
            }
        }
        private bool _fileRelayStatus;
        private bool _used;
        /// <summary>
        /// Service handle filled by AMDeviceStartService; socket_fd is the connection created from
        /// it, and it stays 0 when any setup step fails.
        /// </summary>
        private IntPtr _service = IntPtr.Zero;
        protected long socket_fd = 0;
        /// <summary>
        /// Separate lock objects serialize sends and reads on the shared connection independently;
        /// they do not stop one thread from sending while another reads.
        /// </summary>
        private object sendReques = new object();
        private object readReply = new object();

        /// <summary>
        /// Only one client can use the instance 
        /// </summary>
        /// <param name="iphone"></param>
        public FileRelayService(IPhone iphone)
        {
            IntPtr m_dev = iphone.DeviceHandle;
            // Each setup step runs only if the previous one returned 0. On any failure
            // FileRelayStatus ends false and socket_fd stays 0, and the constructor does not
            // throw, so FileRelayStatus is the only success signal.
            if (iphone.AMDeviceConnectOrCheck() == 0)
            {
                if (iphone.AMDeviceStartSession() == 0)
                {
                    if (AppleMobileDeviceAPI.AMDeviceStartService(m_dev, "com.apple.mobile.file_relay", ref _service, IntPtr.Zero) == 0)
                    {
                        socket_fd = AppleMobileDeviceAPI.AMDServiceConnectionCreateEx(_service, IntPtr.Zero, IntPtr.Zero);//Connect software service
                        if (socket_fd != 0)
                        {
                            FileRelayStatus = true;
                        }
                        else
                        {
                            FileRelayStatus = false;
                        }
                    }
                    // Reached whether or not the service started; Used is cleared here only when
                    // the session step succeeded.
                    Used = false;
                }
                else
                {
                    FileRelayStatus = false;
                }
            }
            else
            {
                FileRelayStatus = false;
            }
        }

        /// <summary>
        /// CloseConnection
        /// </summary>
        /// <returns></returns>
        public bool StopFileRelayService()
        {
            if (this.FileRelayStatus)
            {
                // The connection is released only when invalidation returned 0 and a handle
                // exists; the return value reports invalidation alone, and FileRelayStatus is left
                // unchanged.
                int socket_conn = AppleMobileDeviceAPI.AMDServiceConnectionInvalidateEx(this.socket_fd);
                if (socket_conn == 0 && this.socket_fd != 0)
                {
                    AppleMobileDeviceAPI.CFReleaseEx(this.socket_fd);
                }
                if (socket_conn == 0)
                {
                    return true;
                }
                return false;
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Get file from device UserDatabases folder 
        /// </summary>
        /// <param name="name">file name in device</param>
        /// <param name="filePath">file path when download</param>
        /// <returns></returns>
        public bool GetFiles(string name, string filePath)
        {
            List<object> nameList = new List<object>();
            nameList.Add(name);
            return GetFiles(nameList, filePath);
        }
        /// <summary>
        ///  Get file from device UserDatabases folder,only support a file each time
        /// </summary>
        /// <param name="set">Collection which have one string element</param>
        /// <param name="filePath">file path when download</param>
        /// <returns></returns>
        public bool GetFiles(List<object> set, string filePath)
        {
            if (this.Used)
            {
                LogMessager.WriteInfo(string.Format("Get file {0} failed.FileRelayStatus is false.", filePath));
                return false;
            }

            this.Used = true;

            // The request is a plist dictionary whose Sources key holds the given list, serialized
            // to XML text.
            Dictionary<string, object> request = new Dictionary<string, object>();
            request.Add("Sources", set);
            string xmlReques = PListReadWrite.writeXml(request);

            bool sendStatus = this.SendXMLReques(xmlReques);
            if (sendStatus)
            {
                byte[] replyArray = this.ReadXMLReply();
                if (replyArray != null)
                {
                    object plist = null;
                    // A reply that fails to parse is treated like a non-dictionary reply and ends
                    // in false.
                    try
                    {
                        plist = PListReadWrite.readPlist(replyArray);
                    }
                    catch 
                    {
                        plist = null;
                    }   
                    if (plist != null && plist is Dictionary<string, object>)
                    {
                        // A reply dictionary with an Error key ends the call with false before any
                        // local file is touched.
                        if ((plist as Dictionary<string, object>).ContainsKey("Error"))
                        {
                            LogMessager.WriteInfo("ReadXMLReply method contains error sign.");
                            return false;
                        }
                        // File.OpenWrite does not truncate an existing file, so deleting it first
                        // keeps a longer old file from leaving stale bytes after the new data.
                        if (File.Exists(filePath))
                        {
                            File.Delete(filePath);
                        }
                        using (Stream writeFile = File.OpenWrite(filePath))
                        {
                            try
                            {
                                // After the plist reply, the connection carries the raw file data
                                // with no length prefix. Chunks of up to fetchLimit bytes are read
                                // and appended until a receive returns 0 or less, and that end is
                                // treated as success.
                                int fetchLimit = 124288;
                                byte[] dataArray = new byte[fetchLimit];
                                while (true)
                                {
                                    int receivedLength = AppleMobileDeviceAPI.AMDServiceConnectionReceiveEx(this.socket_fd, dataArray, fetchLimit);
                                    if (receivedLength <= 0)
                                    {
                                        break;
                                    }
                                    writeFile.Write(dataArray, 0, receivedLength);
                                }
                                return true;
                            }
                            catch (Exception e)
                            {
                                Console.WriteLine("FileRelay Get Files Error. Exception:" + e.Message);
                                LogMessager.WriteInfo("FileRelay Get Files Error. Exception:" + e.Message);
                                return false;
                            }
                        }
                    }
                    else
                    {
                        LogMessager.WriteInfo("ReadXMLReply method return no dictionary.");
                    }
                    return false;
                }

            }

            // Reached when the send fails or the reply header cannot be read: nothing was fetched.
            return false;
        }

        /// <summary>
        /// Send reques to method,you can't ReadXMLReply until this method call successfully
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        protected bool SendXMLReques(string message)
        {
            bool returnResult = false;
            lock (sendReques)
            {
                // Frames the message as a 4-byte big-endian length followed by the UTF-8 bytes;
                // for a 300-byte message, the header BitConverter gives on a little-endian host,
                // 2C 01 00 00, is reversed to 00 00 01 2C.
                byte[] cmdBuffer = Encoding.UTF8.GetBytes(message);
                int iLen = cmdBuffer.Length;
                byte[] bytesToSend = BitConverter.GetBytes(iLen);
                bytesToSend = BigEndianBitConverter.ReverseBytes(bytesToSend, 0, 4);
                // Each send must report exactly the requested byte count; a short or failed header
                // send makes the result false and skips the body.
                if (AppleMobileDeviceAPI.AMDServiceConnectionSendEx(this.socket_fd, bytesToSend, 4) == 4)
                {
                    //Send instruction
                    if (AppleMobileDeviceAPI.AMDServiceConnectionSendEx(this.socket_fd, cmdBuffer, cmdBuffer.Length) == iLen)
                    {
                        returnResult = true;
                    }
                    else
                    {
                        returnResult = false;
                    }
                }
                else
                {
                    returnResult = false;
                }
            }
            LogMessager.WriteInfo("SendXMLRequest while get file from UserDatabases result:" + returnResult.ToString());
            return returnResult;
        }

        /// <summary>
        /// xmlReplyArray!=null It can begin receive file data,send xml to requery
        /// </summary>
        /// <returns></returns>
        protected byte[] ReadXMLReply()
        {
            byte[] xmlReplyArray = null;
            lock (readReply)
            {
                byte[] sockBuff = new byte[4];
                // The reply starts with a 4-byte big-endian length; if fewer than 4 bytes arrive
                // the method returns null, and returning inside the lock still releases it.
                if (AppleMobileDeviceAPI.AMDServiceConnectionReceiveEx(this.socket_fd, sockBuff, 4) != 4)
                {
                    return xmlReplyArray;
                }

                // ReByte reverses the header unconditionally before BitConverter decodes it, so 00
                // 00 01 2C yields 300 on a little-endian host.
                int xmllength = BitConverter.ToInt32(ReByte(sockBuff), 0);
                int receivedLength = 0;
                // A length of 0 or less skips reading and the method returns null, which GetFiles
                // treats as no reply and answers with false.
                if (xmllength > 0)
                {
                    List<byte> replyList = new List<byte>();
                    byte[] readBuff = null;
                    // An allocation or receive that throws is turned into a null result.
                    try
                    {
                        readBuff = new byte[xmllength];
                        receivedLength = AppleMobileDeviceAPI.AMDServiceConnectionReceiveEx(this.socket_fd, readBuff, xmllength);
                    }
                    catch
                    {
                        readBuff = null;
                    }
                    if (readBuff == null)
                    {
                        return null;
                    }
                    if (receivedLength == xmllength)
                    {
                        xmlReplyArray = readBuff;
                    }
                    else
                    {
                        // Accumulates partial receives. With a 1000-byte length and 600 bytes on
                        // the first read, 600 are kept, xmllength becomes 400 and a 400-byte read
                        // follows. Once a read returns the whole remainder the loop ends, and a
                        // read of 0 or less abandons the reply with null.
                        while (true)
                        {
                            if (receivedLength <= 0)
                            {
                                return null;
                            }
                            for (int i = 0; i < receivedLength; i++)
                            {
                                replyList.Add(readBuff[i]);
                            }
                            if (receivedLength == xmllength)
                            {
                                break;
                            }
                            else
                            {
                                xmllength = xmllength - receivedLength;
                                readBuff = new byte[xmllength];
                                receivedLength = AppleMobileDeviceAPI.AMDServiceConnectionReceiveEx(this.socket_fd, readBuff, xmllength);
                            }
                        }
                        xmlReplyArray = replyList.ToArray();
                    }
                }

            }
            return xmlReplyArray;
        }

        /// <summary>
        /// Byte data Reverse
        /// </summary>
        /// <param name="SourceByte"></param>
        /// <returns></returns>
        private byte[] ReByte(byte[] SourceByte)
        {
            // Returns a new array with SourceByte's bytes in reverse order; an empty input gives
            // an empty array.
            byte[] reversedBytes = new byte[SourceByte.Length];
            if (SourceByte != null && SourceByte.Length != 0)
            {
                int k = SourceByte.Length - 1;
                for (int i = 0; i < SourceByte.Length; i++)
                {
                    reversedBytes[i] = SourceByte[k];
                    k = k - 1;
                }
            }
            return reversedBytes;
        }
    }
}
