namespace Core.Tracing.Enum
{
    /// <summary>What part of the program a tracked event belongs to.</summary>
    public enum EventCategory
    {
        Activate
    }

    /// <summary>What the user did.</summary>
    public enum EventAction
    {
        Show,
        Activate,
        ActivateAction,
        ActivateConfirm,
        ActivateGoPro,
        ActivateShowActivateView
    }
}
