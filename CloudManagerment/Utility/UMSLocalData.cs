/*
 * Two enums numbered from 1, so default zero matches no member.
 */
namespace CloudManagerment.Utility
{
    public enum UMSConfigType
    {
        UserLoginInfo = 1,
    }
    public enum UMSUserHistoryEnum
    {
        Name = 1,
        Passwd = 2,
        IsAutoLogin = 3,
    }
}
