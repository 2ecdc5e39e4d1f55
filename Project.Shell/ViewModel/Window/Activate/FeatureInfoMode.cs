/*
 * One row of the activation confirm list. ActivateViewModelBase.CreateFeatures builds it from a
 * returned order, and OnBind updates it after binding. Only IsHasError, ErrorMessage, IsBinded and
 * IsShowGoPro raise change notifications through SetProperty; the other properties are plain
 * auto-properties.
 */
using Module.Base.Model;

using Prism.Commands;

using Service.RG.Config;
using Service.RG.Model;

using System.Windows.Input;

namespace Project.Shell.ViewModel.Window.Activate
{
    internal class FeatureInfoMode : ModelBase
    {
        #region - PropertyChanged

        /// <summary>
        /// Sort key set from the order status; rows with lower values are listed first.
        /// </summary>
        internal int Index { get; set; }
        public FeatureType FeatureType { get; set; }
        public OrderInfomation OrderInfomation { get; set; }
        public string Title { get; set; }
        public string Status { get; set; }
        public bool IsFullToolKit { get; set; }
        public object ContentFullToolkit { get; set; }

        private bool isHasError;
        public bool IsHasError
        {
            get { return isHasError; }
            set { SetProperty(ref isHasError, value); }
        }
        private string errorMessage;
        public string ErrorMessage
        {
            get { return errorMessage; }
            set { SetProperty(ref errorMessage, value); }
        }
        private bool isBinded;
        public bool IsBinded
        {
            get { return isBinded; }
            set { SetProperty(ref isBinded, value); }
        }
        private bool isShowGoPro;
        public bool IsShowGoPro
        {
            get { return isShowGoPro; }
            set { SetProperty(ref isShowGoPro, value); }
        }
        public ICommand CommandGoPro { get; set; }
        /// <summary>
        /// Defaults to true; Expired, Invalid and OutOfCount rows set it to false.
        /// </summary>
        public bool IsEnabled { get; set; } = true;

        #endregion - PropertyChanged
    }
}
