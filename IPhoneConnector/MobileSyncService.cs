/*
 * Drives the device's com.apple.mobilesync service for one IPhone. InitSyncService stores the
 * device and its handle. StartMobileSyncService connects, opens a session and starts the service,
 * leaving a connection value in socket_fd and setting MobileSyncStatus. The
 * Start…SessionWithDomain methods and EndSessionWidthDomain then run fixed message sequences, and
 * StopMobileSyncService closes the connection. Each message is an XML plist array that
 * SendXMLReques sends as a 4-byte length followed by the UTF-8 body; ReadXMLReply reads each reply
 * back the same way, and it is parsed into a List<object>. Sends and receives share one lock, and
 * both stop early once the device reports it is no longer connected.
 */
using System;
using System.Collections.Generic;
using System.ServiceProcess;
using System.Text;
using LogLib;
using PlistLib;

namespace IPhoneConnector
{
    public class MobileSyncService
    {
        /// <summary>
        /// Copied from the IPhone in InitSyncService and passed to the native start-service calls.
        /// </summary>
        IntPtr deviceHanlde = System.IntPtr.Zero;
        /// <summary>
        /// Filled only on the pre-13 path by AMDeviceStartService, then turned into the connection.
        /// </summary>
        IntPtr _service = System.IntPtr.Zero;
        IPhone _iphone = null;

        /// <summary>
        /// Connection value used for every send and receive. A value above zero means started, and
        /// StopMobileSyncService sets it back to 0.
        /// </summary>
        protected long socket_fd = 0;

        // Hold the obbject when write message to inter
        object sendReques = new object();

        // Hold the obbject when read message from inter
        object readReply = new object();
        /// <summary>
        /// Taken around both the native send and the native receive, so on this instance one
        /// finishes before the other starts.
        /// </summary>
        object readlock = new object();

        /// <summary>
        /// True only after StartMobileSyncService got a positive connection. ReceiveMessage reads
        /// nothing while it is false, and StopMobileSyncService does its work only while it is
        /// true.
        /// </summary>
        bool _mobileSyncStatus = false;
        public bool MobileSyncStatus
        {
            get { return _mobileSyncStatus; }
            set { _mobileSyncStatus = value; }
        }

        /// <summary>
        /// Set only by StartQuerySessionWithDomain, to the last message it sent.
        /// </summary>
        string _sendMsg;
        public string SendMsg
        {
            get { return _sendMsg; }
            set { _sendMsg = value; }
        }

        /// <summary>
        /// Create the connection hanlde for communicating with iphone.
        /// </summary>
        public void InitSyncService(IPhone iphone)
        {
            // Stores the argument even when it is null. In that case no handler is added, and
            // StartMobileSyncService returns at once.
            _iphone = iphone;
            if (_iphone != null)
            {
                _iphone.Disconnected += OnDisconnected;
                this.deviceHanlde = iphone.DeviceHandle;
            }
        }

        /// <summary>
        /// Only re-points _iphone to the sender and logs. socket_fd and MobileSyncStatus stay as
        /// they were, and later calls are stopped by the IsConnected checks instead.
        /// </summary>
        private void OnDisconnected(object sender, EventArgs e)
        {
            if (sender is IPhone)
            {
                _iphone = sender as IPhone;
                LogMessager.WriteInfo("iPhone disconnect, mobile sync service code.");
            }
        }

        /// <summary>
        /// Start servrice
        /// </summary>
        public void StartMobileSyncService()
        {
            if (_iphone == null)
            {
                return;
            }
            int statusCode = 0;

            // Nonzero means failure: the device is disconnected and the status cleared before any
            // session is tried.
            statusCode = _iphone.AMDeviceConnectOrCheck();
            if (statusCode != 0)
            {
                // 断开链接
                _iphone.DeviceDisconnect();
                LogMessager.WriteInfo("MobileSync - AMDeviceConnect failed.");
                MobileSyncStatus = false;

                return;
            }

            statusCode = _iphone.AMDeviceStartSession();

            // On this failure MobileSyncStatus keeps its earlier value.
            if (statusCode != 0)
            {
                LogMessager.WriteInfo("MobileSync - AMDeviceStartSession failed.");
                _iphone.DeviceDisconnect();
                return;
            }

            // Start service
            if (_iphone.Device_VERSION.Major < new Version("13.0.0").Major)
            {
                // Only major version numbers are compared. For example, 12.4 gives 12 < 13 and
                // takes this start-then-create path, while 13.0 or 14.2 take the secure call
                // below.
                statusCode = AppleMobileDeviceAPI.AMDeviceStartService(this.deviceHanlde, @"com.apple.mobilesync", ref _service, System.IntPtr.Zero);
                if (statusCode == 0)
                {
                    // The returned value becomes socket_fd; on this path the start call must
                    // succeed first.
                    socket_fd = AppleMobileDeviceAPI.AMDServiceConnectionCreateEx(_service, System.IntPtr.Zero, System.IntPtr.Zero);
                }
            }
            else
            {
                // Writes socket_fd directly through the ref argument. The secure IO context call
                // that follows has its result ignored, so statusCode reflects the start call
                // alone.
                statusCode = AppleMobileDeviceAPI.AMDeviceSecureStartServiceEx(this.deviceHanlde, @"com.apple.mobilesync", System.IntPtr.Zero, ref socket_fd);
                if (statusCode == 0)
                {
                    AppleMobileDeviceAPI.AMDServiceConnectionGetSecureIOContextEx(socket_fd);
                }
            }

            // When the start call succeeded, the session and device connection stay open even if
            // socket_fd is not positive; only the status differs.
            if (statusCode == 0)
            {
                // Check the sokect.
                if (socket_fd > 0)
                {
                    MobileSyncStatus = true;
                    return;
                }
                else
                {
                    MobileSyncStatus = false;
                    return;
                }
            }
            // Reached only when the service failed to start: the session is stopped before the
            // device is disconnected.
            _iphone.DeviceStopSession();
            _iphone.DeviceDisconnect();

            MobileSyncStatus = false;
        }

        /// <summary>
        /// Stop service
        /// </summary>
        public bool StopMobileSyncService()
        {
            // Trace: status starts at -1, so a call while MobileSyncStatus is false returns false.
            // When it is true, status becomes 0. If the device is no longer connected or socket_fd
            // is not positive, nothing is invalidated and the method still returns true. Otherwise
            // the result is true only when AMDServiceConnectionInvalidateEx returns 0.
            int status = -1;
            if (MobileSyncStatus)
            {
                status = 0;
                try
                {
                    if ((_iphone !=null) && _iphone.IsConnected && (this.socket_fd > 0))
                    {
                        status = AppleMobileDeviceAPI.AMDServiceConnectionInvalidateEx(socket_fd);
                        if (status == 0)
                        {
                            if (this.socket_fd != 0)
                            { 
                                // Released only after a successful invalidate. Zeroing socket_fd
                                // makes later sends and receives stop at their socket_fd checks.
                                AppleMobileDeviceAPI.CFReleaseEx(this.socket_fd);
                                this.socket_fd = 0;
                            }
                        }
                    }
            
                    // Cleared even when the invalidate returned nonzero. If an exception is thrown
                    // before this line, the status stays true.
                    MobileSyncStatus = false;
                }
                catch (Exception ex)
                {
                    LogMessager.WriteInfo("Stop com.apple.mobilesync exception:" + ex.Message);
                }

                if (status == 0)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }

            MobileSyncStatus = false;
            return false;
        }

        /// <summary>
        /// Gives null when the send fails or no reply is wanted; otherwise it returns whatever
        /// ReadXMLReply returns, which may also be null.
        /// </summary>
        public byte[] SendReciveMessage(string message, bool waitingReply)
        {
            byte[] replyMessage = null;
            if (SendXMLReques(message))
            {
                if (waitingReply)
                {
                    replyMessage = ReadXMLReply();
                }
            }
            return replyMessage;
        }
		
		/// <summary>
        /// When need to B sync data, proceed this proceduce first.
        /// </summary>
        /// <param name="domainName"></param>
        /// <returns></returns>
        public List<object> StartQuerySessionWithDomain(string domainName)
        {
            // Runs the query handshake in order, each step waiting for a reply: a version
            // exchange, a sync request with the fixed anchor "---" and the local time, a request
            // for all records, then the acknowledge. A null reply in any of the first three steps
            // ends the method with null. The acknowledge reply is returned as parsed, null
            // included, and its message is kept in SendMsg.
            string message = "";

            // Send inter message(DLMessageVersionExchange)
            message = PListReadWrite.writeXml(new List<object> { "DLMessageVersionExchange", "DLVersionsOk", 100 });
            var versionReply = SendMessageGetReply(message, true);
            if (versionReply == null)
            {
                return null;
            }

            // Send inter message(SDMessageSyncDataClassWithDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageSyncDataClassWithDevice", domainName, "---", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 106, "___EmptyParameterString___" });
            var syncReply = SendMessageGetReply(message, true);
            if (syncReply == null)
            {
                return null;
            }

            // Send inter message(SDMessageGetAllRecordsFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageGetAllRecordsFromDevice", domainName });
            var recordsReply = SendMessageGetReply(message, true);
            if (recordsReply == null)
            {
                return null;
            }

            // Send inter message(SDMessageAcknowledgeChangesFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageAcknowledgeChangesFromDevice", domainName });
            List<object> acknowledgeReply = SendMessageGetReply(message, true);
            SendMsg = message;

            return acknowledgeReply;
        }
		
		
		/// <summary>
        /// When need to start insert session with domain and anchor. 
        /// </summary>
        /// <param name="domainName"></param>
        /// <param name="anchor"></param>
        /// <returns></returns>
        public List<object> StartInsertSessionWithDomain(string domainName, string anchor)
        {
            // Starts like a query but uses the caller's anchor, then sends get-changes,
            // acknowledge, a ping and, except for the com.apple.Contacts domain, a second
            // get-changes. Replies are not checked; each overwrites replyDict, so only the last is
            // returned: the ping's reply for Contacts, and the second get-changes reply for any
            // other domain.
            List<object> replyDict = null;
            string message = "";
            // Send inter message(DLMessageVersionExchange)
            message = PListReadWrite.writeXml(new List<object> { "DLMessageVersionExchange", "DLVersionsOk", 100 });
            replyDict = SendMessageGetReply(message, true);

            // Send inter message(SDMessageSyncDataClassWithDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageSyncDataClassWithDevice", domainName, anchor, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 106, "___EmptyParameterString___" });
            replyDict = SendMessageGetReply(message, true);

            // Send inter message(SDMessageGetChangesFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageGetChangesFromDevice", domainName });
            replyDict = SendMessageGetReply(message, true);

            // Send inter message(SDMessageAcknowledgeChangesFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageAcknowledgeChangesFromDevice", domainName });
            replyDict = SendMessageGetReply(message, true);

            // Send inter message(DLMessagePing)
            message = PListReadWrite.writeXml(new List<object> { "DLMessagePing", @"Preparing to get changes for device" });
            replyDict = SendMessageGetReply(message, true);
            if (domainName != "com.apple.Contacts") 
            {
                // Send inter message(SDMessageGetChangesFromDevice)
                message = PListReadWrite.writeXml(new List<object> { "SDMessageGetChangesFromDevice", domainName });
                replyDict = SendMessageGetReply(message, true);
            }
            return replyDict;
        }



        /// <summary>
        /// Sends the same sequence as StartInsertSessionWithDomain without the Contacts exception
        /// and drops every reply, so a failed step is not reported to the caller.
        /// </summary>
        public void StartModifySessionWithDomain(string domainName, string anchor)
        {
            string message = "";		  
			// Send inter message(DLMessageVersionExchange)
            message = PListReadWrite.writeXml(new List<object> { "DLMessageVersionExchange", "DLVersionsOk", 100 });
            SendMessageGetReply(message, true);
			
			// Send inter message(SDMessageSyncDataClassWithDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageSyncDataClassWithDevice", domainName, anchor, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 106, "___EmptyParameterString___" });
            SendMessageGetReply(message, true);
			
			// Send inter message(SDMessageGetChangesFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageGetChangesFromDevice", domainName });
            SendMessageGetReply(message, true);

            // Send inter message(SDMessageAcknowledgeChangesFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageAcknowledgeChangesFromDevice", domainName });
            SendMessageGetReply(message, true);
			
			// Send inter message(DLMessagePing)
            message = PListReadWrite.writeXml(new List<object> { "DLMessagePing", @"Preparing to get changes for device" });
            SendMessageGetReply(message, true);
            
			// Send inter message(SDMessageGetChangesFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageGetChangesFromDevice", domainName });
            SendMessageGetReply(message, true);
        }

        /// <summary>
        /// Message for message the same as StartModifySessionWithDomain; replies are read and
        /// discarded.
        /// </summary>
        public void StartDeleteSessionWithDomain(string domainName, string anchor)
        {
            string message = "";		
			
			// Send inter message(DLMessageVersionExchange)
            message = PListReadWrite.writeXml(new List<object> { "DLMessageVersionExchange", "DLVersionsOk", 100 });
            SendMessageGetReply(message, true);

			// Send inter message(SDMessageSyncDataClassWithDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageSyncDataClassWithDevice", domainName, anchor, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"), 106, "___EmptyParameterString___" });
            SendMessageGetReply(message, true);
			
			// Send inter message(SDMessageGetChangesFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageGetChangesFromDevice", domainName });
            SendMessageGetReply(message, true);
			
			// Send inter message(SDMessageAcknowledgeChangesFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageAcknowledgeChangesFromDevice", domainName });
            SendMessageGetReply(message, true);
			
			// Send inter message(DLMessagePing)
            message = PListReadWrite.writeXml(new List<object> { "DLMessagePing", @"Preparing to get changes for device" });
            SendMessageGetReply(message, true);
 
			// Send inter message(SDMessageGetChangesFromDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageGetChangesFromDevice", domainName });
            SendMessageGetReply(message, true);
        }

        /// <summary>
        /// Finishes the domain session and sends DLMessageDisconnect, reading and discarding each
        /// reply. The service connection itself stays open until StopMobileSyncService.
        /// </summary>
        public void EndSessionWidthDomain(string domainName)
        {
            string message = "";  

			// Send inter message(SDMessageFinishSessionOnDevice)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageFinishSessionOnDevice", domainName });
            SendMessageGetReply(message, true);

			// Send inter message(SDMessageDeviceFinishedSession)
            message = PListReadWrite.writeXml(new List<object> { "SDMessageDeviceFinishedSession", domainName });
            SendMessageGetReply(message, true);
			
			// Send inter message(DLMessageDisconnect)
            message = PListReadWrite.writeXml(new List<object> { "DLMessageDisconnect", @"So long and thanks for all the fish" });
            SendMessageGetReply(message, true);
        }

        // Temp store the send & reply message
        private List<object> SendMessageGetReply(string SendMsg, bool waitingReply)
        {
            // Sends one message and parses the reply with readPlist. The top level must be an
            // array: any other shape fails the cast and is logged and turned into null, as is an
            // empty or missing reply. Inside this method, SendMsg names the parameter, which hides
            // the property of the same name.
            List<object> replyDict = null;
            byte[] replyMessage = null;
            // 发送和获接收信息
            replyMessage = SendReciveMessage(SendMsg, waitingReply);

            if (replyMessage != null && replyMessage.Length != 0)
            {
                // 转化XML到字典格式
                try
                {
                    replyDict = (List<object>)PListReadWrite.readPlist(replyMessage);
                }
                catch (Exception e)
                {
                    LogMessager.WriteInfo("SendMessageGetReply readPlist Exception:" + e.Message);
                    replyDict = null;
                }
            }
            return replyDict;
        }

        /// <summary>
        /// Returns the last element that is a Dictionary&lt;string, object&gt;, or null if there is
        /// none or the list is null. For example, ["x", {a}, {b}] gives {b}.
        /// </summary>
        private Dictionary<string, object> GetDictionaryFromReply(List<object> replyMessage)
        {
            Dictionary<string, object> lastDictionary = null;
            if (replyMessage != null)
            {
                foreach (object replyObj in replyMessage)
                {
                    if (typeof(Dictionary<string, object>).IsAssignableFrom(replyObj.GetType()))
                    {
                        // Keep the last dictionary object, this is useful message.
                        lastDictionary = (Dictionary<string, object>)replyObj;
                    }
                }
            }
            return lastDictionary;
        }

        #region For send message and reply to portland

        /// <summary>
        /// Sokcet sned a message to portland
        /// </summary>
        /// <param name="message"></param>
        protected bool SendXMLReques(string message)
        {
            bool sendResult = false;
            if (string.IsNullOrEmpty(message))
            {
                return sendResult;
            }
            // Each frame is a 4-byte length, then the UTF-8 bytes. The length counts bytes, not
            // characters, so non-ASCII text makes it larger than message.Length.
            byte[] byteMessage = Encoding.UTF8.GetBytes(message);
            int messageLength = byteMessage.Length;
            byte[] bytesLength = BitConverter.GetBytes(messageLength);
            // BitConverter gives host byte order, for example 2C 01 00 00 for 300 on a
            // little-endian host. The header passes through BigEndianBitConverter.ReverseBytes
            // here, while ReadXMLReply decodes incoming headers by reversing them with ReByte.
            bytesLength = BigEndianBitConverter.ReverseBytes(bytesLength, 0, 4);

            if (_iphone == null)
            {
                return sendResult;
            }
            // A connection of zero or below (never started, or stopped) stops the send here.
            if (!_iphone.IsConnected || socket_fd <= 0)
            {
                return sendResult;
            }
            // The body goes out only after all 4 header bytes were accepted. A partial send of
            // either part returns false, with no retry.
            if (SendMessage(socket_fd, bytesLength, 4) == 4)
            {
                if (SendMessage(socket_fd, byteMessage, byteMessage.Length) == messageLength)
                {
                    sendResult = true;
                }
                else
                {
                    sendResult = false;
                }
            }
            else
            {
                sendResult = false;
            }
            return sendResult;
        }

        /// <summary>
        /// Receive a message from portland 
        /// </summary>
        protected byte[] ReadXMLReply()
        {
            // Returns null when the 4-byte header is not read in full, when a read fails, or when
            // a later chunk returns zero or less. A length of zero or below returns null without
            // reading a body.
            byte[] replyResult = null;

            // Get length
            byte[] bytesLength = new byte[4];
            int replyLen = ReceiveMessage(socket_fd, bytesLength, 4);
            if (replyLen != 4)
            {
                return replyResult;
            }

            // Get Data.
            byte[] bytesData = null;
            // For example, header 00 00 01 2C is reversed to 2C 01 00 00, which ToInt32 reads as
            // 300 on a little-endian host.
            replyLen = BitConverter.ToInt32(ReByte(bytesLength), 0);
            if (replyLen > 0)
            {
                int everyCount = 0;
                try
                {
                    // The catch turns a failed allocation or receive, such as one for an oversized
                    // length, into a null result.
                    bytesData = new byte[replyLen];
                    everyCount = ReceiveMessage(socket_fd, bytesData, replyLen);
                }
                catch
                {
                    bytesData = null;
                }
                if (bytesData == null || bytesData.Length == 0 || everyCount <= 0)
                {
                    return null;
                }

                // A short read keeps what arrived and asks again for the remainder until the total
                // is reached; a receive of zero or less before then gives null.
                if (everyCount != replyLen)
                {
                    List<byte> bsAll = new List<byte>();

                    // Trace for a 1000-byte reply: the first read brings 600, which are kept.
                    // replyLen drops to 400 and a fresh 400-byte buffer is read; if all 400 arrive
                    // they are kept, the counts match, and the loop ends with 1000 bytes. replyLen
                    // always holds what is still owed.
                    do
                    {
                        if (replyLen > everyCount)
                        {
                            for (int iIndex = 0; iIndex < everyCount; iIndex++)
                            {
                                bsAll.Add(bytesData[iIndex]);
                            }
                        }
                        else
                        {
                            for (int iIndex = 0; iIndex < replyLen; iIndex++)
                            {
                                bsAll.Add(bytesData[iIndex]);
                            }
                        }

                        if (everyCount == replyLen)
                            break;

                        //last byte.
                        replyLen -= everyCount;
                        bytesData = new byte[replyLen];
                        everyCount = ReceiveMessage(socket_fd, bytesData, replyLen);
                    }
                    while (everyCount > 0);
                    if (everyCount <= 0)
                        return null;

                    bytesData = bsAll.ToArray();
                    bsAll.Clear();
                    bsAll = null;
                }
            }
            return bytesData;
        }

        /// <summary>
        /// Returns 0 without sending when there is no device or it is disconnected. Otherwise it
        /// returns the count from the native send on socket_fd, made under readlock.
        /// </summary>
        private int SendMessage(long socket_id, byte[] bytes, int length)
        {
            int sendedBytes = 0;
            if (_iphone == null)
                return 0;
            if (!_iphone.IsConnected)
                return 0;

            lock (this.readlock)
            {
                sendedBytes = AppleMobileDeviceAPI.AMDServiceConnectionSendEx(this.socket_fd, bytes, length);
            }

            return sendedBytes;
        }

        /// <summary>
        /// Besides the device checks, reads only while MobileSyncStatus is true and socket_fd is
        /// positive. Otherwise it returns 0, which the callers treat as a failed read.
        /// </summary>
        private int ReceiveMessage(long socket_id, byte[] bytes, int length)
        {
            int readBytes = 0;

            if (_iphone == null)
                return 0;
            if (!_iphone.IsConnected)
                return 0;

            lock (this.readlock)
            {
                if (MobileSyncStatus && this.socket_fd > 0)
                {
                    readBytes = AppleMobileDeviceAPI.AMDServiceConnectionReceiveEx(this.socket_fd, bytes, length);
                }
            }

            return readBytes;

        }

        /// <summary>
        /// Returns a reversed copy, so 01 02 03 04 becomes 04 03 02 01; an empty array gives an
        /// empty array.
        /// </summary>
        private byte[] ReByte(byte[] SourceByte)
        {
            byte[] DestByte = new byte[SourceByte.Length];
            if (SourceByte != null && SourceByte.Length != 0)
            {
                int iFlag = SourceByte.Length - 1;
                for (int i = 0; i < SourceByte.Length; i++)
                {
                    DestByte[i] = SourceByte[iFlag];
                    iFlag--;
                }
            }
            return DestByte;
        }

        #endregion
    }
    
}
