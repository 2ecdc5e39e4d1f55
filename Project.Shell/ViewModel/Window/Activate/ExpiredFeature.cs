/*
 * Holds one row of the expired-features dialog: the feature type, fixed at construction, plus the
 * name, order code, switch flag and commands that ExpiredFeatureViewModel.CreateInfo fills in.
 */
using Module.Base.Model;

using Prism.Commands;

using Service.RG.Config;

using System.Windows.Input;

namespace Project.Shell.ViewModel.Window.Activate
{
    internal class ExpiredFeature : ModelBase
    {
        public FeatureType FeatureType { get; }
        public string FeatureName { get; set; }
        public string Code { get; set; }
        public bool IsShowSwitchButton { get; set; }
        public ICommand CommandSwitch { get; set; }
        public ICommand CommandGoTo { get; set; }

        public ExpiredFeature(FeatureType featureType)
        {
            this.FeatureType = featureType;
        }
    }
}
