namespace Service.RG.Config
{
    /// <summary>
    /// The licensed features. productkeyhelper is the same value as FullToolKit.
    /// </summary>
    public enum FeatureType
    {
        FullToolKit = 0,
        productkeyhelper = FullToolKit,
        trialtoolkit = 1,
        FirmwareRestore = 2,
        BackupAndRestore = 3
    }

    public enum OrderStatus
    {
        Invalid = 0,
        Activated = 1,
        UnUsed = 2,
        Expired = 3,
        OutOfCount = 4,
        OutPCBindLimited = 5
    }
}
