using Service.RG.Config;
using Utilities.TWeb;

namespace Project.Shell.ViewModel.Window.Activate
{
    /// <summary>
    /// The activation dialog for the whole program (not for one feature): Buy now opens the buy
    /// page for the full toolkit.
    /// </summary>
    internal class ActivateViewModel : ActivateViewModelBase
    {
        protected override bool IsFeatureView
        {
            get { return false; }
        }

        protected override void OnActivateNow()
        {
        }

        protected override void OnBuyNow()
        {
            WebTool.OpenWebPage(URLManager.GetBuyURL(FeatureType.FullToolKit));
        }
    }
}
