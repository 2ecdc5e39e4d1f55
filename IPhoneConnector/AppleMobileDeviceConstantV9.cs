namespace IPhoneConnector
{
    /// <summary>
    /// Return codes of the Apple driver that the connector compares against.
    /// </summary>
    public static class AppleMobileDeviceConstantV9
    {
        public const int kAMDSuccess = 0;
    }

    /// <summary>
    /// The link AMDeviceGetInterfaceType reports for a device.
    /// </summary>
    public enum ConnType
    {
        Wired = 1,
        Wireless = 2
    }

    /// <summary>
    /// CoreFoundation's number types, as CFNumberGetValue takes them.
    /// </summary>
    public enum CFNumberType
    {
        kCFNumberLongLongType = 11
    }

    /// <summary>
    /// Shared state of a wait that another thread ends: WaitForAFCRestart keeps retrying while
    /// Flag is 0.
    /// </summary>
    public class AsyncWaitData
    {
        public int Flag;
    }
}
