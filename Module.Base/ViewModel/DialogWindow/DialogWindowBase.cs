/*
 * Maps dialog names to factories for a window and its view model, opens dialogs modally and
 * carries parameters in and results out. DialogWindowService.Open builds a fresh window and view
 * model on each call, attaches the view model with Attach, shows the window and then reads
 * DialogResultValue and ResultParameters into a DialogWindowResult. A view model collects
 * parameters for the next dialog it opens in its own _next set, which is handed over and replaced
 * on each open. CloseDialog must set the result before the window closes, because Open reads it
 * once ShowDialog returns.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;
using Module.Base.Model;
using Project.Structure.SEnum;
using Resource.Utilities;
using Utilities.ThreadInvoke;

namespace Module.Base.ViewModel.DialogWindow
{
    /// <summary>Keys of the parameters handed to a dialog.</summary>
    public static class DialogWindowParameter
    {
        public const string FEATURE_FROM_ORDERINFO_PAGE = "FEATURE_FROM_ORDERINFO_PAGE";
        public const string FeatureType = "FeatureType";
        public const string OrderInfomation = "OrderInfomation";
        public const string ConfirmationTitle = "ConfirmationTitle";
        public const string ConfirmationDescription = "ConfirmationDescription";
        public const string ConfirmationButtons = "ConfirmationButtons";
        /// <summary>What a dialog hands back to its opener.</summary>
        public const string ResultParameter = "DW_ResultParameter";
    }

    /// <summary>The buttons of a confirmation window.</summary>
    public enum DialogWindowButtonType
    {
        Cancel_Bind,
        Sign_Out
    }

    public class DialogParameters
    {
        private readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public void Add(string key, object value)
        {
            // The indexer keeps only the last value for a duplicate key instead of throwing.
            _values[key] = value;
        }

        /// <summary>The value under key, default(T) when there is none.</summary>
        public T GetValue<T>(string key)
        {
            // Needs an exact type match: a boxed int read as long gives 0, and a stored string
            // read as int gives 0.
            return _values.TryGetValue(key, out object value) && value is T typed ? typed : default(T);
        }
    }

    public class DialogWindowResult
    {
        public bool Result { get; set; }
        public DialogParameters Parameters { get; set; } = new DialogParameters();
    }

    /// <summary>
    /// Which window and view model each dialog name opens; the shell registers them at start.
    /// </summary>
    public static class DialogWindowService
    {
        /// <summary>
        /// SWITCH_FEATURE and SwitchOrder have the same value, so both names share one entry.
        /// </summary>
        private static readonly Dictionary<DialogWindowName, Tuple<Func<Window>, Func<DialogWindowBase>>> Dialogs =
            new Dictionary<DialogWindowName, Tuple<Func<Window>, Func<DialogWindowBase>>>();

        public static void Register(DialogWindowName name, Func<Window> window, Func<DialogWindowBase> viewModel)
        {
            // Registering a name again replaces its earlier factories.
            Dialogs[name] = Tuple.Create(window, viewModel);
        }

        /// <summary>Opens the dialog on the UI thread and returns when it closes.</summary>
        public static DialogWindowResult Open(DialogWindowName name, DialogParameters parameters, Window owner, string title)
        {
            // Stays null unless the delegate has run by the time Open returns.
            DialogWindowResult result = null;
            FunctionInvoke.InvokeByMainThread(() =>
            {
                // An unregistered name throws KeyNotFoundException; the factories run on every
                // open, so no window or view model is reused.
                Window window = Dialogs[name].Item1();
                DialogWindowBase viewModel = Dialogs[name].Item2();
                if (!string.IsNullOrEmpty(title))
                {
                    window.Title = title;
                }
                // WPF does not allow an owner that has never been shown, so a hidden owner is
                // skipped and the dialog opens without one.
                if (owner != null && owner.IsVisible)
                {
                    window.Owner = owner;
                }
                // Attach runs before ShowDialog so the Loaded and Activated handlers exist before
                // those events fire; DialogOpened therefore runs while the window is still hidden.
                viewModel.Attach(window, parameters ?? new DialogParameters());
                window.ShowDialog();
                // Result is false unless CloseDialog(true) ran; closing from the title bar gives
                // false.
                result = new DialogWindowResult { Result = viewModel.DialogResultValue, Parameters = viewModel.ResultParameters };
            });
            return result;
        }
    }

    /// <summary>
    /// Base of the dialogs' view models: the dialog's life cycle (opened, loaded, activated,
    /// closed), its parameters and result, opening further dialogs, and resource lookups.
    /// </summary>
    public abstract class DialogWindowBase : ModelBase
    {
        private DialogParameters _parameters = new DialogParameters();
        /// <summary>
        /// Parameters gathered for the next dialog this one opens, kept apart from the ones this
        /// dialog received.
        /// </summary>
        private DialogParameters _next = new DialogParameters();

        public System.Windows.Window Window { get; private set; }

        internal bool DialogResultValue { get; private set; }

        /// <summary>
        /// This same instance is handed to the opener, so values set before closing are the ones
        /// the opener reads.
        /// </summary>
        internal DialogParameters ResultParameters { get; } = new DialogParameters();

        internal void Attach(System.Windows.Window window, DialogParameters parameters)
        {
            Window = window;
            // Replaces the default empty set, so GetParameter reads what the opener passed.
            _parameters = parameters;
            window.DataContext = this;
            window.Loaded += (sender, args) => OnWindowLoaded(window, args);
            window.Activated += OnWindowActivated;
            window.Closed += (sender, args) => DialogClosed();
            DialogOpened();
        }

        protected virtual void DialogOpened()
        {
        }

        protected virtual void DialogClosed()
        {
        }

        protected virtual void OnWindowLoaded(System.Windows.Window window, RoutedEventArgs args)
        {
        }

        protected virtual void OnWindowActivated(object sender, EventArgs e)
        {
        }

        /// <summary>Closes the dialog with its result, from any thread.</summary>
        protected void CloseDialog(bool result)
        {
            // Set before the close is queued so the value is in place when ShowDialog returns in
            // Open.
            DialogResultValue = result;
            FunctionInvoke.InvokeByMainThread(() => Window?.Close());
        }

        protected T GetParameter<T>(string key)
        {
            return _parameters.GetValue<T>(key);
        }

        /// <summary>Hands the dialog's result to its opener as DW_ResultParameter.</summary>
        protected void SetResultParameter(object value)
        {
            // Calling again overwrites the earlier value under the same key.
            ResultParameters.Add(DialogWindowParameter.ResultParameter, value);
        }

        /// <summary>A parameter for the next dialog this one opens.</summary>
        protected void AddDialogWindowParameter(string key, object value)
        {
            _next.Add(key, value);
        }

        protected DialogWindowResult OpenDialogWindowWidthResult(DialogWindowName name, string title, bool isModal)
        {
            // Swapping in a new set makes each batch of added parameters reach exactly one dialog,
            // e.g. the three confirmation values apply only to that confirmation window.
            DialogParameters parameters = _next;
            _next = new DialogParameters();
            return DialogWindowService.Open(name, parameters, Window, title);
        }

        /// <summary>Asks the user; true when the confirming button is chosen.</summary>
        protected bool OpenConfirmationWindow(string title, string description, DialogWindowButtonType buttons, string okText, string cancelText)
        {
            AddDialogWindowParameter(DialogWindowParameter.ConfirmationTitle, title);
            AddDialogWindowParameter(DialogWindowParameter.ConfirmationDescription, description);
            AddDialogWindowParameter(DialogWindowParameter.ConfirmationButtons, buttons);
            // The title is sent both as a parameter and as the window title.
            return OpenDialogWindowWidthResult(DialogWindowName.Confirmation, title, true).Result;
        }

        protected string GetResourceStringValue(string key)
        {
            return ResourceHelper.GetString(key);
        }

        protected Brush GetResourceBrushValue(string key)
        {
            return ResourceHelper.GetBrush(key);
        }
    }
}
