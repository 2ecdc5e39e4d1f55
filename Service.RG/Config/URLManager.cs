using System;

namespace Service.RG.Config
{
    public enum URLModuleType
    {
        TokenToExpire,
        TokenToAdditioanl
    }

    public enum URLPositionType
    {
        ActivateMessage
    }

    /// <summary>
    /// Builds the buy page's URL for a feature, tagged with the module and position (the swid)
    /// set last.
    /// </summary>
    public static class URLManager
    {
        public static URLModuleType LastURLModuleType { get; private set; }
        public static URLPositionType LastURLPositionType { get; private set; }

        public static void SetSwid(URLModuleType moduleType, URLPositionType positionType)
        {
            LastURLModuleType = moduleType;
            LastURLPositionType = positionType;
        }

        public static string GetBuyURL(FeatureType featureType)
        {
            return string.Format("{0}?feature={1}&swid={2}_{3}", ActivationSettings.Current.BuyPage,
                Uri.EscapeDataString(featureType.ToString()), LastURLModuleType, LastURLPositionType);
        }
    }
}
