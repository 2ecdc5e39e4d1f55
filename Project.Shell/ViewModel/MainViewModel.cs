/*
 * Backs the main window. Refresh rebuilds one row per licensed feature from ActivationService's
 * used-order info. It runs once from the constructor and again every time
 * EventActivationInfoChanged is published. ShowExpiredFeatures collects the features whose used
 * order has expired and passes them to the expired-features dialog. Both commands open their
 * dialogs by name with no parameters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Module.Base.Model;
using Module.Base.Utilities;
using Module.Base.ViewModel.DialogWindow;
using Prism.Commands;
using Project.Structure.SEnum;
using Project.Structure.SEvent;
using Project.Structure.SEvent.Events;
using Resource.Utilities;
using Service.RG;
using Service.RG.Config;
using Service.RG.Model;
using Utilities.ThreadInvoke;

namespace Project.Shell.ViewModel
{
    /// <summary>One feature and the order it uses.</summary>
    internal class MainFeature : ModelBase
    {
        public string Name { get; set; }
        public string Code { get; set; }
        public string Status { get; set; }
    }

    /// <summary>
    /// The main window: each licensed feature with the order it uses, refreshed when the
    /// activation info changes, and the buttons that open the activation and orders dialogs.
    /// </summary>
    internal class MainViewModel : ModelBase
    {
        public ObservableCollection<MainFeature> Features { get; } = new ObservableCollection<MainFeature>();
        public ICommand CommandActivate { get; }
        public ICommand CommandOrders { get; }

        public MainViewModel()
        {
            CommandActivate = new DelegateCommand(() => DialogWindowService.Open(DialogWindowName.Activate, null, null, ""));
            CommandOrders = new DelegateCommand(() => DialogWindowService.Open(DialogWindowName.ActivatePrefrences, null, null, ""));
            // Refresh changes a bound collection, so it is run on the main thread whichever thread
            // publishes the event.
            EventTool.GetEvent<EventActivationInfoChanged>().Subscribe(() => FunctionInvoke.InvokeByMainThread(Refresh));
            Refresh();
        }

        /// <summary>The licensed features, each once (productkeyhelper is FullToolKit).</summary>
        private static IEnumerable<FeatureType> LicensedFeatures()
        {
            // Enum.GetValues lists a value once per name, so without Distinct an aliased value
            // would appear twice. The trial type is never listed.
            return Enum.GetValues(typeof(FeatureType)).Cast<FeatureType>().Distinct().Where(t => t != FeatureType.trialtoolkit);
        }

        private void Refresh()
        {
            // Rows are rebuilt from scratch rather than updated, so check marks set on the old
            // rows are lost on every refresh.
            Features.Clear();
            foreach (FeatureType type in LicensedFeatures())
            {
                // A null info means the feature has no used order, and both columns then show
                // "--". Any status other than Expired is shown as activated.
                OrderInfomation info = ActivationService.Instance.GetUsedFeatureInfo(type);
                Features.Add(new MainFeature
                {
                    Name = FeatureTool.GetFeatureName(type),
                    Code = info?.Code ?? "--",
                    Status = info == null ? "--" : ResourceHelper.GetString(info.Status == OrderStatus.Expired ? "Activate_Expired" : "Activate_Actvited"),
                });
            }
        }

        /// <summary>Opens the expired-features dialog for the features whose used order has expired.</summary>
        public void ShowExpiredFeatures()
        {
            // This list of feature types is what the dialog receives under the FeatureType
            // parameter.
            List<FeatureType> expired = LicensedFeatures()
                .Where(t => ActivationService.Instance.GetUsedFeatureInfo(t)?.Status == OrderStatus.Expired).ToList();
            if (expired.Count > 0)
            {
                var parameters = new DialogParameters();
                parameters.Add(DialogWindowParameter.FeatureType, expired);
                DialogWindowService.Open(DialogWindowName.ExpiredFeature, parameters, null, "");
            }
        }
    }
}
