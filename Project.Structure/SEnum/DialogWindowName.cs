namespace Project.Structure.SEnum
{
    /// <summary>The shell's dialogs. SWITCH_FEATURE opens the same switch dialog as SwitchOrder.</summary>
    public enum DialogWindowName
    {
        Activate,
        ActivatePrefrences,
        ExpiredFeature,
        SwitchOrder,
        SWITCH_FEATURE = SwitchOrder,
        Confirmation
    }
}
