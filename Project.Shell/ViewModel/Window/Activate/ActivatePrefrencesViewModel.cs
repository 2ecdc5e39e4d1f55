/*
 * Builds and manages an activation dialog with two lists. The first has one row per feature type,
 * showing the order that type currently uses. The second has one row per signed-in user, listing
 * that user's orders. Init clears both lists, then loads them on a worker thread and hands each
 * collection change to the main thread. Row commands let the user switch a feature's order, bind
 * an unused order, or sign a user out. All of these read and change the shared
 * ActivationService.Instance state. Binding and signing out then publish
 * EventActivationInfoChanged.
 */
using Module.Base.Model;
using Module.Base.Utilities;
using Module.Base.ViewModel.DialogWindow;
using Prism.Commands;
using Project.Shell.Controls;
using Project.Structure.SEnum;
using Service.RG;
using Service.RG.Config;
using Service.RG.Model;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Windows.Input;
using Utilities.ThreadInvoke;

namespace Project.Shell.ViewModel.Window.Activate {
    /// <summary>
    /// Both lists are bound to the view. Features holds the per-type rows and Codes holds one PCode
    /// per user.
    /// </summary>
    internal class ActivatePrefrencesViewModel : DialogWindowBase {
        public ObservableCollection<PFeature> Features { get; set; }
        public ObservableCollection<PCode> Codes { get; set; }

        private bool isFeatureChecked;
        public bool IsFeatureChecked {
            get { return isFeatureChecked; }
            // Tip is set before SetProperty, so it is refreshed even when the value does not
            // change. This lets DialogOpened fill in the tip on every open.
            set {
                this.Tip = GetResourceStringValue(value ? "DroidKit_User_SwitchActiva_Title" : "DroidKit_Orders_SwitchActiva_Title");
                SetProperty(ref isFeatureChecked, value); }
        }
        private string tip;
        public string Tip {
            get { return tip; }
            set { SetProperty(ref tip, value); }
        }

        private bool isLoading;
        public bool IsLoading {
            get { return isLoading; }
            set { SetProperty(ref isLoading, value); }
        }

        public ActivatePrefrencesViewModel() {
            Features = new ObservableCollection<PFeature>();
            Codes = new ObservableCollection<PCode>();
        }
        protected override void DialogOpened() {
            // Checking the feature tab first makes sure Tip holds text before the base open logic
            // and the loading start.
            this.IsFeatureChecked = true;
            base.DialogOpened();
            this.Init();
        }
        private void Init() {
            this.IsLoading = true;
            // Codes is cleared on the calling thread here, while Features is cleared later through
            // the main thread inside InitFeatures. IsLoading only goes false after both loaders
            // have returned.
            Codes.Clear();
            FunctionInvoke.InvokeByThread(() => {
                InitFeatures();
                InitOrder();
                IsLoading = false;
            });
        }
        private void InitFeatures() {
            FunctionInvoke.InvokeByMainThread(() => {
                Features.Clear();
            });
            foreach(FeatureType type in Enum.GetValues(typeof(FeatureType))) {
                FeatureType t = (FeatureType)Enum.Parse(typeof(FeatureType), type.ToString());
                // These two types never get a row of their own in the feature list. They still
                // appear under a user's orders through CreateFeature.
                if(t == FeatureType.productkeyhelper || t == FeatureType.trialtoolkit) {
                    continue;
                }
                PFeature feature = new PFeature(t);
                feature.Title = FeatureTool.GetFeatureName(t);
                feature.CommandSwitch = new DelegateCommand<object>(OnSwitch);
                OrderInfomation info = ActivationService.Instance.GetUsedFeatureInfo(t);
                // A type with no used order keeps the "--" defaults and a null OrderInfomation.
                // The switch button needs at least two bound orders: with 2 bound it shows, with 1
                // it stays hidden.
                if(info != null) {
                    var infos = ActivationService.Instance.GetAllFeatureInfo(t);
                    feature.IsShowSwitchButton = ((infos.FindAll(p => p.HasBinded)).Count > 1);
                    SetContent(feature, info);
                }
                FunctionInvoke.InvokeByMainThread(() => {
                    Features.Add(feature);
                });
            }
            // Flags the final row for the view. Last() throws if no row was added to Features.
            Features.Last().IsLastItem = true;
        }
        /// <summary>
        /// Passes the row's feature type to the switch dialog and reads back the chosen order. A
        /// null result leaves the row as it was; otherwise the switch button rule and the content
        /// are recomputed for the new order.
        /// </summary>
        private void OnSwitch(object obj) {
            PFeature feature = obj as PFeature;
            this.AddDialogWindowParameter(DialogWindowParameter.FEATURE_FROM_ORDERINFO_PAGE, feature.FeatureType);
            var res = this.OpenDialogWindowWidthResult(DialogWindowName.SWITCH_FEATURE, "", true);
            var info = res.Parameters.GetValue<OrderInfomation>("DW_ResultParameter");
            if(info != null) {
                var infos = ActivationService.Instance.GetAllFeatureInfo(feature.FeatureType);
                feature.IsShowSwitchButton = ((infos.FindAll(p => p.HasBinded)).Count > 1);
                SetContent(feature, info);
            }
        }
        private void InitOrder() {
            // A null user list leaves Codes empty; there is no error.
            List<UserInfomation> users = ActivationService.Instance.GetAllUser();
            if(users == null) {
                return;
            }
            for(int i = 0; i < users.Count; i++) {
                PCode code = new PCode();
                code.Code = users[i].OrderCode;
                code.Email = users[i].Email;
                // Only the final user is flagged: with 3 users, only index 2 gets IsLastItem.
                code.IsLastItem = (i == users.Count - 1);
                code.CommandDeactivate = new DelegateCommand<object>(OnDeactivate);
                // Each order becomes its own feature entry under the code, created by
                // CreateFeature.
                foreach(var order in users[i].Orders) {
                    var con = CreateFeature(order);
                    FunctionInvoke.InvokeByMainThread(()=> {
                        code.Features.Add(con);
                    });
                }
                FunctionInvoke.InvokeByMainThread(() => {
                    Codes.Add(code);
                });
            }
        }
        /// <summary>
        /// Builds the row for one order in a user's list. trialtoolkit gets no title, so Title
        /// stays null. productkeyhelper is shown as the full toolkit, with a localized title and a
        /// tip control.
        /// </summary>
        private PFeature CreateFeature(OrderInfomation info) {
            PFeature feature = new PFeature(info.FeatureType);
            if(info.FeatureType != FeatureType.productkeyhelper && info.FeatureType != FeatureType.trialtoolkit) {
                feature.Title = FeatureTool.GetFeatureName(info.FeatureType);
            }
            else if(info.FeatureType == FeatureType.productkeyhelper) {
                feature.IsFullToolKit = true;
                // FullToolKitTip is a control, so it is created on the main thread even when
                // CreateFeature runs on the worker.
                FunctionInvoke.InvokeByMainThread(() => {
                    feature.ContentFullToolkit = new FullToolKitTip();
                });
                feature.Title = GetResourceStringValue("Droick_FullToolkit");
            }
            feature.IsOutOfPCBind = (info.Status == OrderStatus.OutPCBindLimited);
            // Activate is offered for an unused, unbound order. It is also offered for an unused
            // order marked bound when the service reports no bind info.
            feature.IsShowActivate = (info.Status == OrderStatus.UnUsed && !info.HasBinded);
            if(info.Status == OrderStatus.UnUsed && info.HasBinded && !ActivationService.Instance.HasBindInfo()) {
                feature.IsShowActivate = true;
            }
            feature.CommandActivate = new DelegateCommand<object>(OnActivate);
            SetContent(feature, info);
            return feature;
        }
        /// <summary>
        /// Asks for confirmation first, then ignores the request if this row is already binding.
        /// The bind runs on a worker thread. IsBinding is reset and the change event is published
        /// whether or not the bind returned an order.
        /// </summary>
        private void OnActivate(object obj) {
            PFeature code = obj as PFeature;
            string title = string.Format(GetResourceStringValue("Order_Setting_Bind_Alert_Title"), code.Title);
            string desc = string.Format(GetResourceStringValue("Order_Setting_Bind_Alert_Tip"), code.Code, code.Title);
            if(!base.OpenConfirmationWindow(title, desc, DialogWindowButtonType.Cancel_Bind, "", "")) {
                return;
            }
            if(code.IsBinding) {
                return;
            }
            code.IsBinding = true;
            FunctionInvoke.InvokeByThread(() => {
                // Only the first order the service returns is used; an empty or null result
                // changes nothing but the binding flag.
                var list = ActivationService.Instance.Bind(code.OrderInfomation.Email, code.OrderInfomation.Code, new List<OrderInfomation>() { code.OrderInfomation });
                if(list != null && list.Count > 0) {
                    var order = list.First();
                    ActivationService.Instance.BindUsedFeature(order);
                    ActivationService.Instance.SaveConfig();
                    // After binding, the Activate button stays hidden only when the order is both
                    // bound and still UnUsed; any other outcome shows it again.
                    code.IsShowActivate = (!order.HasBinded || !(order.Status == OrderStatus.UnUsed));
                    SetContent(code, order);
                    PFeature feature = null;
                    // Features is bound to the view, so the matching row is looked up through the
                    // main thread.
                    FunctionInvoke.InvokeByMainThread(() => feature = Features.FirstOrDefault(p => p.FeatureType == code.FeatureType));
                    if(feature != null) {
                        var con = CreateFeature(order);
                        FunctionInvoke.InvokeByMainThread(() => {
                            // The refreshed row replaces the old one at the same index, so the
                            // list order is kept.
                            int index = Features.IndexOf(feature);
                            Features.Remove(feature);
                            Features.Insert(index, con);
                        });
                    }
                    else if(code.FeatureType == FeatureType.productkeyhelper) {
                        // productkeyhelper has no row in Features, so the whole feature list is
                        // rebuilt instead.
                        InitFeatures();
                    }
                }
                code.IsBinding = false;
                Structure.SEvent.EventTool.GetEvent<Structure.SEvent.Events.EventActivationInfoChanged>().Publish();
            });
        }
        /// <summary>
        /// Runs on the calling thread. After the user is unbound, each feature row that pointed at
        /// one of that user's orders is moved to another order. The user's code row is then
        /// removed.
        /// </summary>
        private void OnDeactivate(object obj) {
            PCode code = obj as PCode;
            string title = GetResourceStringValue("Order_Setting_Sign_Out_Alert_Title");
            string desc = string.Format(GetResourceStringValue("Order_Setting_Sign_Out_Alert_Tip"), code.Code);
            if(!base.OpenConfirmationWindow(title, desc, DialogWindowButtonType.Sign_Out, "", "")) {
                return;
            }
            ActivationService.Instance.UnbindUser(code.Email, code.Code);
            foreach(PFeature item in code.Features) {
                List<PFeature> contains = Features.ToList().FindAll(p => {
                    // Rows without a used order have a null OrderInfomation, hence the
                    // null-conditional.
                    return p.OrderInfomation?.OrderId == item.OrderInfomation.OrderId;
                });
                if(contains.Count == 0) {
                    continue;
                }
                foreach(PFeature f in contains) {
                    var infos = ActivationService.Instance.GetAllFeatureInfo(f.FeatureType);
                    if(infos != null && infos.Count > 0) {
                        // Prefers an unused bound order, then any bound order. The chosen order is
                        // recorded as the type's used feature.
                        var info = infos.FirstOrDefault(st => {
                            return st.Status == OrderStatus.UnUsed && st.HasBinded;
                        });
                        if(info == null) {
                            info = infos.FirstOrDefault(st => {
                                return st.HasBinded;
                            });
                        }
                        if (info == null) {
                            // With no bound order left for the type, the row falls back to the
                            // same "--" placeholders that a new PFeature starts with.
                            f.UsedStatus = "--";
                            f.Code = "--";
                            f.ExpiryDate = "--";
                            f.IsExpired = false;
                            f.IsShowSwitchButton = false;
                        }
                        else {
                            SetContent(f, info);
                            ActivationService.Instance.BindUsedFeature(f.FeatureType, info.Email, info.Code, info.OrderId);
                        }
                    }
                    else {
                        f.UsedStatus = "--";
                        f.Code = "--";
                        f.ExpiryDate = "--";
                        f.IsExpired = false;
                    }
                }
                // Config is saved once for each of the user's features that matched at least one
                // row.
                ActivationService.Instance.SaveConfig();
            }
            foreach(PFeature item in Features) {
                var infos = ActivationService.Instance.GetAllFeatureInfo(item.FeatureType);
                if(infos != null && infos.Count > 0) {
                    // Here the switch button needs more than one order that is both UnUsed and
                    // bound: with two such orders it shows, with one it hides.
                    item.IsShowSwitchButton = (infos.FindAll(st => {
                        return st.Status == OrderStatus.UnUsed && st.HasBinded;
                    }).Count > 1);
                }
                else {
                    item.IsShowActivate = false;
                }
            }
            Codes.Remove(code);
            Structure.SEvent.EventTool.GetEvent<Structure.SEvent.Events.EventActivationInfoChanged>().Publish();
        }
        /// <summary>
        /// Copies one order onto a row. Both limits give a combined string such as device and
        /// computer counts. For example, MaxDevice 1 and MaxPC 3 pick the singular device text and
        /// the plural computer text, each formatted with used and max counts. Otherwise the
        /// unlimited text is used.
        /// </summary>
        private void SetContent(PFeature feature, OrderInfomation info) {
            feature.OrderInfomation = info;
            feature.Code = info.Code;
            feature.IsExpired = (info.Status == OrderStatus.Expired);
            if(info.IsHasPCLimit && info.IsHasDeviceLimit) {
                string deviceStatus = GetResourceStringValue(info.MaxDevice > 1 ? "DroidKit_User_AvaliableDevices" : "DroidKit_User_AvaliableDevice");
                string pcStatus = GetResourceStringValue(info.MaxPC > 1 ? "DroidKit_User_AvaliableComputers" : "DroidKit_User_AvaliableComputer");
                feature.UsedStatus = string.Format(deviceStatus, info.UsedDevice, info.MaxDevice) + " " + string.Format(pcStatus, info.UsedPC, info.MaxPC);
            }
            else {
                feature.UsedStatus = GetResourceStringValue("DroidKit_User_AvaliableCount_UnLimit");
            }
            if(info.IsLifeTime) {
                feature.ExpiryDate = GetResourceStringValue("DroidKit_User_Forever");
            }
            else {
                // Expired orders show the over-time text. Other orders show the date as
                // MM/dd/yyyy, or null when ExpiredTime is null.
                feature.ExpiryDate = feature.IsExpired ? this.GetResourceStringValue("DroidKit_User_OverTime") : info.ExpiredTime?.ToString("MM/dd/yyyy");
            }
        }
    }
    /// <summary>
    /// One feature row. Only the SetProperty-backed members raise change notifications. Title,
    /// IsLastItem and the other auto-properties are set before the row reaches a bound collection.
    /// Code, UsedStatus and ExpiryDate start as "--".
    /// </summary>
    internal class PFeature: ModelBase {
        public OrderInfomation OrderInfomation { get; set; }
        public FeatureType FeatureType { get; private set; }
        public string Title { get; set; }
        public bool IsOutOfPCBind { get; set; }
        public bool IsFullToolKit { get; set; }
        public bool IsLastItem { get; set; }
        public bool IsUsedFeature { get; set; }
        public bool IsEnabled { get; set; } = true;
        public object ContentFullToolkit { get; set; }

        private bool isExpired;
        public bool IsExpired {
            get { return isExpired; }
            set {
                SetProperty(ref isExpired, value);
            }
        }

        private string usedStatus = "--";
        public string UsedStatus {
            get { return usedStatus; }
            set { SetProperty(ref usedStatus, value); }
        }

        private string code = "--";
        public string Code {
            get { return code; }
            set { SetProperty(ref code, value); }
        }

        private string expiryDate = "--";
        public string ExpiryDate {
            get { return expiryDate; }
            set { SetProperty(ref expiryDate, value); }
        }

        private bool isShowActivate;
        public bool IsShowActivate {
            get { return isShowActivate; }
            set { SetProperty(ref isShowActivate, value); }
        }

        private bool isBinding;
        public bool IsBinding {
            get { return isBinding; }
            set { SetProperty(ref isBinding, value); }
        }
        private bool isShowSwitchButton;
        public bool IsShowSwitchButton {
            get { return isShowSwitchButton; }
            set { SetProperty(ref isShowSwitchButton, value); }
        }
        public ICommand CommandSwitch { get; set; } 
        public ICommand CommandActivate { get; set; }

        public PFeature(FeatureType featureType) {
            this.FeatureType = featureType;
        }
    }
    /// <summary>
    /// One signed-in user with their orders. It raises no change notifications, so its values are
    /// filled in before it is added to Codes.
    /// </summary>
    internal class PCode {
        public string Code { get; set; }
        public string Email { get; set; }
        public bool IsLastItem { get; set; }
        public ObservableCollection<PFeature> Features { get; private set; }
        public ICommand CommandDeactivate { get; set; }
        public PCode() {
            Features = new ObservableCollection<PFeature>();
        }
    }
}
