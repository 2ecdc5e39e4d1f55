/*
 * Sends one plist object to an open device service connection and returns the single reply. One
 * static lock makes every call, across all connections, run one at a time. The object is written
 * as a binary plist behind a 4-byte length header. The reply is read as a 4-byte length, reversed
 * with ReByte, followed by that many bytes, gathered over several reads if needed.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace IPhoneConnector
{
    public static class UtilityTool
    {
        private static object lockObj = new object();

        /// <summary>
        ///  Send a message to iphone, and waitting the reply Data.
        /// </summary>
        /// <param name="data">need to send message</param>
        /// <returns>Reply message</returns>
        public static byte[] SendMsgWaitReceiveData(IntPtr handle, int socket, object data)
        {
            // A null object returns null before anything is sent. The result is also null when
            // either send is short, when the reply header is not 4 bytes, or when a read fails. A
            // reply length of zero or below gives null without reading a body.
            if (data == null)
            {
                return null;
            }
            byte[] receiveByte = null;
            lock (lockObj)
            {
                // The int socket is widened to the long the native calls take.
                long socketEx = socket;
                ///////
                // Send message
                byte[] dataByte = PlistLib.PListReadWrite.writeBinary(data);

                int len = dataByte.Length;
                byte[] lenByte = BitConverter.GetBytes(len);
                // Reverses the host-order bytes, so on a little-endian host 300 goes out as 00 00
                // 01 2C.
                lenByte = ReByte(lenByte);
                if (AppleMobileDeviceAPI.AMDServiceConnectionSendEx(socketEx, lenByte, 4) != 4)
                {
                    return null;
                }
                if (AppleMobileDeviceAPI.AMDServiceConnectionSendEx(socketEx, dataByte, len) != len)
                {
                    return null;
                }


                ////////
                // Get the ack from iphone and parse it.

                byte[] everyCountByte = new byte[4];
                int everyCount = AppleMobileDeviceAPI.AMDServiceConnectionReceiveEx(socketEx, everyCountByte, 4);
                if (everyCount != 4)
                {
                    return null;
                }

                int receiveLen = BitConverter.ToInt32(ReByte(everyCountByte), 0);
                if (receiveLen > 0)
                {
                    everyCount = 0;
                    try
                    {
                        receiveByte = new byte[receiveLen];
                        everyCount = AppleMobileDeviceAPI.AMDServiceConnectionReceiveEx(socketEx, receiveByte, receiveLen);
                    }
                    catch
                    {
                        receiveByte = null;
                    }

                    if (receiveByte == null || receiveByte.Length == 0 || everyCount <= 0)
                    {
                        return null;
                    }

                    // Keeps reading into fresh buffers until realCount reaches the advertised
                    // length; a receive of zero or less before then gives null.
                    if (everyCount != receiveLen)
                    {
                        // realCount totals what has arrived, while receiveLen stays the full
                        // length. Trace for 1000 bytes: 600 arrive first, then 400 are asked for.
                        // If 250 come, realCount is 850 and 150 are asked for next; the loop ends
                        // once realCount reaches 1000.
                        List<byte> byteList = new List<byte>();
                        int realCount = everyCount;
                        int nextRequestCount = 0;

                        while (true)
                        {
                            // Because of the received byte array may greater than data size, 
                            if (receiveLen > everyCount)
                            {
                                for (int i = 0; i < everyCount; i++)
                                {
                                    byteList.Add(receiveByte[i]);
                                }
                            }
                            else
                            {
                                for (int i = 0; i < receiveLen; i++)
                                {
                                    byteList.Add(receiveByte[i]);
                                }
                            }

                            if (realCount >= receiveLen)
                                break;

                            //last byte.
                            nextRequestCount = receiveLen - realCount;
                            receiveByte = new byte[nextRequestCount];
                            everyCount = AppleMobileDeviceAPI.AMDServiceConnectionReceiveEx(socketEx, receiveByte, receiveByte.Length);

                            // A read of zero or less drops what was gathered and returns null;
                            // leaving the lock block releases the lock.
                            if (everyCount <= 0)
                                return null;

                            realCount += everyCount;
                        }

                        receiveByte = byteList.ToArray();
                        byteList.Clear();
                        byteList = null;
                    }
                }
            }
            return receiveByte;
        }

        /// <summary>
        /// Public counterpart of MobileSyncService's private reversal: returns a reversed copy, so
        /// 00 00 01 2C gives 2C 01 00 00.
        /// </summary>
        public static byte[] ReByte(byte[] SourceByte)
        {
            byte[] DestByte = new byte[SourceByte.Length];
            if (SourceByte != null && SourceByte.Length != 0)
            {
                int Flag = SourceByte.Length - 1;
                for (int i = 0; i < SourceByte.Length; i++)
                {
                    DestByte[i] = SourceByte[Flag];
                    Flag--;
                }
            }
            return DestByte;
        }
    }
}
