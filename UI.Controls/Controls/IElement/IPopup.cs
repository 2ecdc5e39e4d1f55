using System.Windows.Controls.Primitives;

namespace UI.Controls.Controls.IElement
{
    /// <summary>
    /// The popup the shell's controls use; a click inside an IPopup does not close the activation
    /// view (ActivateViewModelBase.OnMouseDown looks for it among the clicked element's parents).
    /// </summary>
    public class IPopup : Popup
    {
        public IPopup()
        {
            AllowsTransparency = true;
            StaysOpen = true;
        }
    }
}
