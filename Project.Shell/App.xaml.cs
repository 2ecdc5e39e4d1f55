/*
 * Starts the shell. Each dialog name is registered with factories for its window and its view
 * model. Then the main window is shown, bound to a new MainViewModel, and only after that is the
 * expired-features check run, which may open a dialog over it.
 */
using System.Windows;
using Module.Base.ViewModel.DialogWindow;
using Project.Shell.ViewModel;
using Project.Shell.ViewModel.Window;
using Project.Shell.ViewModel.Window.Activate;
using Project.Shell.Views;
using Project.Structure.SEnum;

namespace Project.Shell
{
    /// <summary>
    /// The program's start: registers the dialogs, shows the main window, then opens the
    /// expired-features dialog when a feature's used order has expired.
    /// </summary>
    public partial class App : Application
    {
        protected override void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);
            // Registration has to come first, because the main view model's commands and
            // ShowExpiredFeatures open dialogs by name.
            DialogWindowService.Register(DialogWindowName.Activate, () => new ActivateWindow(), () => new ActivateViewModel());
            DialogWindowService.Register(DialogWindowName.ActivatePrefrences, () => new ActivatePrefrencesWindow(), () => new ActivatePrefrencesViewModel());
            DialogWindowService.Register(DialogWindowName.ExpiredFeature, () => new ExpiredFeatureWindow(), () => new ExpiredFeatureViewModel());
            DialogWindowService.Register(DialogWindowName.SwitchOrder, () => new SwitchOrderWindow(), () => new SwitchOrderViewModel());
            DialogWindowService.Register(DialogWindowName.Confirmation, () => new ConfirmationWindow(), () => new ConfirmationViewModel());

            // The view model is built before the window, so its constructor's Refresh has already
            // filled Features when the binding is set.
            var viewModel = new MainViewModel();
            MainWindow = new MainWindow { DataContext = viewModel };
            MainWindow.Show();
            viewModel.ShowExpiredFeatures();
        }
    }
}
