/*
 * Holds one process-wide, settable flag for account rate limiting, on by default.
 */
namespace CloudManagerment.Config
{
    public static class GlobalInfo
    {
        public static bool AccountRateLimit { get => _accountRateLimit; set => _accountRateLimit = value; }
        private static bool _accountRateLimit = true;
    }
}
