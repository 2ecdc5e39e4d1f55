/*
 * Drives the switch-order dialog. When it opens, it reads which feature to show from its
 * parameters, lists that feature's bound orders and preselects one other than the order in use.
 * Switch then makes the selection the used order, saves the config, publishes
 * EventActivationInfoChanged and closes with the order as the result.
 */
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Module.Base.Utilities;
using Module.Base.ViewModel.DialogWindow;
using Prism.Commands;
using Project.Structure.SEvent;
using Project.Structure.SEvent.Events;
using Service.RG;
using Service.RG.Config;
using Service.RG.Model;

namespace Project.Shell.ViewModel.Window.Activate
{
    /// <summary>
    /// Lists the bound orders of a feature; the chosen one becomes the order the feature uses and
    /// is handed back as DW_ResultParameter. Cancel hands back none.
    /// </summary>
    internal class SwitchOrderViewModel : DialogWindowBase
    {
        public ObservableCollection<OrderInfomation> Orders { get; } = new ObservableCollection<OrderInfomation>();
        public string FeatureName { get; private set; }
        public OrderInfomation SelectedOrder { get; set; }
        public ICommand CommandSwitch { get; }
        public ICommand CommandCancel { get; }

        private FeatureType featureType;

        public SwitchOrderViewModel()
        {
            CommandSwitch = new DelegateCommand(OnSwitch);
            CommandCancel = new DelegateCommand(() => CloseDialog(false));
        }

        protected override void DialogOpened()
        {
            base.DialogOpened();
            // The orders page passes the feature under FEATURE_FROM_ORDERINFO_PAGE, the expired
            // dialog under OrderInfomation.
            featureType = GetParameter<FeatureType?>(DialogWindowParameter.FEATURE_FROM_ORDERINFO_PAGE)
                ?? GetParameter<FeatureType?>(DialogWindowParameter.OrderInfomation) ?? FeatureType.FullToolKit;
            FeatureName = FeatureTool.GetFeatureName(featureType);
            OrderInfomation used = ActivationService.Instance.GetUsedFeatureInfo(featureType);
            Orders.AddRange(ActivationService.Instance.GetAllFeatureInfo(featureType).Where(o => o.HasBinded));
            // The first bound order whose id differs from the used one is preselected, or simply
            // the first bound order when none is used. If the used order is the only bound one,
            // nothing is selected and Switch does nothing.
            SelectedOrder = Orders.FirstOrDefault(o => used == null || o.OrderId != used.OrderId);
        }

        private void OnSwitch()
        {
            if (SelectedOrder == null)
            {
                return;
            }
            ActivationService.Instance.BindUsedFeature(SelectedOrder);
            ActivationService.Instance.SaveConfig();
            // Publishing makes MainViewModel rebuild its rows with the newly used order.
            EventTool.GetEvent<EventActivationInfoChanged>().Publish();
            SetResultParameter(SelectedOrder);
            CloseDialog(true);
        }
    }
}
