/*
 * Fills the confirmation dialog from its parameters when it opens. The title and description are
 * used as given. The confirming button's text comes from the resource "Button_" + the button type
 * + "_Ok", so each DialogWindowButtonType value needs its own resource. The cancelling text is
 * always Button_Cancel.
 */
using System.Windows.Input;
using Module.Base.ViewModel.DialogWindow;
using Prism.Commands;

namespace Project.Shell.ViewModel.Window
{
    /// <summary>A question with a confirming and a cancelling button; the result is true when confirmed.</summary>
    internal class ConfirmationViewModel : DialogWindowBase
    {
        public string Title { get; private set; }
        public string Description { get; private set; }
        public string OkText { get; private set; }
        public string CancelText { get; private set; }
        public ICommand CommandOk { get; }
        public ICommand CommandCancel { get; }

        public ConfirmationViewModel()
        {
            CommandOk = new DelegateCommand(() => CloseDialog(true));
            CommandCancel = new DelegateCommand(() => CloseDialog(false));
        }

        protected override void DialogOpened()
        {
            base.DialogOpened();
            Title = GetParameter<string>(DialogWindowParameter.ConfirmationTitle);
            Description = GetParameter<string>(DialogWindowParameter.ConfirmationDescription);
            // The enum's name, not its number, goes into the resource key, because string
            // concatenation calls ToString.
            DialogWindowButtonType buttons = GetParameter<DialogWindowButtonType>(DialogWindowParameter.ConfirmationButtons);
            OkText = GetResourceStringValue("Button_" + buttons + "_Ok");
            CancelText = GetResourceStringValue("Button_Cancel");
        }
    }
}
