namespace AppleComponentSupport.SupportService
{
    /// <summary>
    /// The entry that prepares the Apple driver component: finds the installed iTunes package,
    /// copies its driver files to the driver folder and resolves their paths.
    /// </summary>
    public static class AppleComponentLoader
    {
        public static IAppleComponent Prepare()
        {
            IAppleComponent component = new MicrosoftiTunesUtil();
            component.Init();
            return component;
        }
    }
}
