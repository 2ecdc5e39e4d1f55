/*
 * Shows a dialog with one row for each expired feature in the FeatureType list passed through the
 * dialog parameters. Each row shows the feature name, the code of its used order, a link to the
 * buy page, and a switch button when another Activated, bound order exists for that feature.
 * Switching opens the SwitchOrder dialog and waits for it. A returned order removes the row, and
 * the dialog closes itself once no rows are left.
 */
using Module.Base.Model;
using Module.Base.Utilities;
using Module.Base.ViewModel.DialogWindow;

using Prism.Commands;

using Project.Structure.SEnum;

using Resource.Utilities;

using Service.RG;
using Service.RG.Config;
using Service.RG.Model;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using Core.Tracing.Enum;
using Utilities.TWeb;

namespace Project.Shell.ViewModel.Window.Activate
{
    internal class ExpiredFeatureViewModel : DialogWindowBase
    {
        public ObservableCollection<ExpiredFeature> Features { get; set; }
        public ICommand CommandOk { get; set; }

        public ExpiredFeatureViewModel()
        {
            this.Features = new ObservableCollection<ExpiredFeature>();
            this.CommandOk = new DelegateCommand(this.OnOK);
        }

        private void OnOK()
        {
            this.CloseDialog(true);
        }

        /// <summary>
        /// Tracks the show event, then reads the feature list, and CreateInfo adds the rows in the
        /// order given.
        /// </summary>
        protected override void DialogOpened()
        {
            UserTracking.Submit(EventCategory.Activate, EventAction.Show, "Expired#HP");

            base.DialogOpened();

            var features = this.GetParameter<List<FeatureType>>(DialogWindowParameter.FeatureType);
            this.CreateInfo(features);
        }

        private void CreateInfo(List<FeatureType> features)
        {
            foreach (var fea in features)
            {
                var info = ActivationService.Instance.GetUsedFeatureInfo(fea);
                var expy = new ExpiredFeature(fea);
                expy.FeatureName = FeatureTool.GetFeatureName(fea);
                // The code shown is the one from the feature's currently used order info.
                expy.Code = string.Format(this.GetResourceStringValue("DroidKit_Expired_Order"), info.Code);

                expy.CommandSwitch = new DelegateCommand<object>(this.OnSwitch);
                expy.CommandGoTo = new DelegateCommand<object>(this.OnGoTo);

                var all = ActivationService.Instance.GetAllFeatureInfo(fea);
                // The switch button appears only if some Activated order for this feature is
                // already bound.
                expy.IsShowSwitchButton = all.FindAll(p => p.Status == OrderStatus.Activated && p.HasBinded).Count > 0;

                this.Features.Add(expy);
            }
        }

        private void OnGoTo(object obj)
        {
            var paramter = obj as ExpiredFeature;
            WebTool.OpenWebPage(URLManager.GetBuyURL(paramter.FeatureType));
        }

        private void OnSwitch(object obj)
        {
            var paramter = obj as ExpiredFeature;

            // The feature type is passed to SwitchOrder under the OrderInfomation parameter key.
            this.AddDialogWindowParameter(DialogWindowParameter.OrderInfomation, paramter.FeatureType);

            // Waits for SwitchOrder to close. A null returned order keeps the row.
            var result = this.OpenDialogWindowWidthResult(DialogWindowName.SwitchOrder, "", true);
            var order = result.Parameters.GetValue<OrderInfomation>("DW_ResultParameter");

            if (order != null)
                this.Features.Remove(paramter);

            if (this.Features.Count == 0)
                this.CloseDialog(true);
        }
    }
}
