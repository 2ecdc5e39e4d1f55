/*
 * Gives the connector's errors a message key plus text arguments rather than final text, so the
 * caller can build what is shown. Four exceptions each fix one key and pass no arguments.
 */
using System;

namespace IPhoneConnector.Exceptions
{
    #region 异常基类

    public class BaseIPhoneConnectorException : Exception
    {
        private string _messageId;
        public string MessageId
        {
            get
            {
                return this._messageId;
            }
            set
            {
                this._messageId = value;
            }
        }

        private string[] _msgParas;
        public string[] MsgParas
        {
            get
            {
                return this._msgParas;
            }
            set
            {
                this._msgParas = value;
            }
        }

        /// <summary>
        /// Passes nothing to the Exception base, so Message is the framework's default text and the
        /// detail lives in MessageId and MsgParas. Called with no extra arguments, MsgParas is an
        /// empty array, not null.
        /// </summary>
        public BaseIPhoneConnectorException(string messageId, params string[] msgParas)
        {
            this._messageId = messageId;
            this._msgParas = msgParas;
        }

        /// <summary>
        /// Keeps the wrapped exception as InnerException and sets Message to the fixed class name,
        /// not to the key.
        /// </summary>
        public BaseIPhoneConnectorException(Exception innerException, string messageId, params string[] msgParas)
            : base("BaseIPhoneConnectorException", innerException)
        {
            this._messageId = messageId;
            this._msgParas = msgParas;
        }
    }

    #endregion

    #region 

    /// <summary>
    /// This and each subclass below only picks its key, so MsgParas stays empty.
    /// </summary>
    public class IPhoneNeedInputPasscodeException : BaseIPhoneConnectorException
    {
        public IPhoneNeedInputPasscodeException()
            : base("Message_Ex_NeedInputPasscode")
        { }
    }
    public class DownloadNewtestiTunesException : BaseIPhoneConnectorException
    {
        public DownloadNewtestiTunesException()
            : base("NewtestiPhone_MaxTips")
        { }
    }

    public class DeviceFileEmptyException : BaseIPhoneConnectorException
    {
        public DeviceFileEmptyException()
            : base("FileIsEmpty_Tips")
        { }
    }

    public class MobileDriverVersionTooLowException : BaseIPhoneConnectorException
    {
        public MobileDriverVersionTooLowException()
            : base("Message_Ex_DriverVersionTooLow")
        { }
    }

    #endregion
}
