/*
 * Drives the activation dialog: the user enters an email and order code, which are checked against
 * ActivationService on a worker thread. When one order comes back it is bound at once. When
 * several come back they fill FeatureInfos and the confirm list opens; there the same activate
 * command runs OnBind for the checked rows instead of verifying again. A successful bind records
 * the used feature, publishes EventActivationInfoChanged, saves the config and closes the dialog
 * after a short pause. IsRegisting blocks overlapping requests, ErrorText with its brush carries
 * every tip, and subclasses supply IsFeatureView and the activate-now and buy-now hooks.
 */
using Core.Tracing.Enum;

using Module.Base.Model;
using Module.Base.ViewModel.DialogWindow;

using Prism.Commands;

using Project.Shell.Controls;
using Project.Structure.SEnum;
using Project.Structure.SEvent;
using Project.Structure.SEvent.Events;

using Resource.Utilities;

using Service.RG;
using Service.RG.Config;
using Service.RG.Model;

using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

using UI.Controls.Controls.IElement;

using Utilities.TWeb;
using Utilities.ThreadInvoke;

using Module.Base.Utilities;
using System;
using System.Threading.Tasks;

namespace Project.Shell.ViewModel.Window.Activate
{
    internal abstract class ActivateViewModelBase : DialogWindowBase
    {
        /// <summary>
        /// Kept in fields so that the same delegate instances attached in OnWindowLoaded are the
        /// ones removed in DialogClosed.
        /// </summary>
        private KeyEventHandler KeyEventHandler;
        private MouseButtonEventHandler MouseDownHandler;

        private string email;
        private string orderId;
        private string errorText;
        private Brush errorTextForeground;
        private bool isRegisting;
        private bool isOpenActivateView;
        private string confirmFeature_Tip;
        private bool isShowConfirmView;
        private bool isBtnLoading;
        private bool isShowBindButton;

        /// <summary>
        /// Used only by OnClickActivate's fallback errors: when true they name the feature from
        /// FeatureType, otherwise they name the software.
        /// </summary>
        protected abstract bool IsFeatureView { get; }

        #region - PropertyChanged

        protected FeatureType FeatureType { get; set; }
        /// <summary>
        /// Each edit clears the current tip, and the stored value is trimmed, so spaces around a
        /// pasted address never reach verification.
        /// </summary>
        public string Email
        {
            get { return email; }
            set
            {
                ErrorText = "";
                SetProperty(ref email, value.Trim());
            }
        }
        /// <summary>
        /// Like Email, each edit clears the tip and stores the trimmed value.
        /// </summary>
        public string OrderId
        {
            get { return orderId; }
            set
            {
                ErrorText = "";
                SetProperty(ref orderId, value.Trim());
            }
        }
        public string ErrorText
        {
            get { return errorText; }
            set { SetProperty(ref errorText, value); }
        }
        public Brush ErrorTextForeground
        {
            get { return errorTextForeground; }
            set { SetProperty(ref errorTextForeground, value); }
        }
        /// <summary>
        /// Also sets IsBtnLoading. While it is set, OnWindowActivated skips the clipboard check and
        /// IsCanContinue refuses a second request.
        /// </summary>
        public bool IsRegisting
        {
            get { return isRegisting; }
            set
            {
                this.IsBtnLoading = value;
                SetProperty(ref isRegisting, value);
            }
        }
        /// <summary>
        /// Whether the email and order entry popup is open. OnMouseDown closes it on clicks outside
        /// popup content, and a result with several orders closes it too.
        /// </summary>
        public bool IsOpenActivateView
        {
            get { return isOpenActivateView; }
            set { SetProperty(ref isOpenActivateView, value); }
        }
        public string ConfirmFeature_Tip
        {
            get { return confirmFeature_Tip; }
            set { SetProperty(ref confirmFeature_Tip, value); }
        }
        /// <summary>
        /// While true, Enter is ignored and CommandActivate binds the checked rows instead of
        /// verifying again. OnClickCancel returns to entry.
        /// </summary>
        public bool IsShowConfirmView
        {
            get { return isShowConfirmView; }
            set { SetProperty(ref isShowConfirmView, value); }
        }
        public bool IsBtnLoading
        {
            get { return isBtnLoading; }
            set { SetProperty(ref isBtnLoading, value); }
        }
        public bool IsShowBindButton
        {
            get { return isShowBindButton; }
            set { SetProperty(ref isShowBindButton, value); }
        }
        public ObservableCollection<FeatureInfoMode> FeatureInfos { get; set; }
        public ICommand CommandActivateNow { get; set; }
        public ICommand CommandBuyNow { get; set; }
        public ICommand CommandActivate { get; set; }
        public ICommand CommandCancel { get; set; }

        #endregion - PropertyChanged

        #region - Construction

        public ActivateViewModelBase()
        {
            this.FeatureInfos = new ObservableCollection<FeatureInfoMode>();
            this.CommandActivateNow = new DelegateCommand(this.OnClickActivateNow);
            this.CommandBuyNow = new DelegateCommand(this.OnClickBuyNow);
            this.CommandActivate = new DelegateCommand(this.OnClickActivate);
            this.CommandCancel = new DelegateCommand(this.OnClickCancel);
            this.KeyEventHandler = this.OnKeyDown;
            this.MouseDownHandler = this.OnMouseDown;
        }

        #endregion - Construction

        #region - Methods

        /// <summary>
        /// The handlers need the window instance, so they are attached here. The preview key-down
        /// handler sees Enter before child controls handle it.
        /// </summary>
        protected override void OnWindowLoaded(System.Windows.Window window, RoutedEventArgs args)
        {
            base.OnWindowLoaded(window, args);

            Keyboard.AddPreviewKeyDownHandler(window, this.KeyEventHandler);
            Mouse.AddMouseDownHandler(window, this.MouseDownHandler);
        }

        /// <summary>
        /// Only Enter counts, and only outside the confirm view. Keyboard focus moves to the window
        /// before activation starts.
        /// </summary>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Return)
                return;

            if (!this.IsShowConfirmView)
            {
                Keyboard.Focus(sender as System.Windows.Window);
                this.OnClickActivate();
            }
        }

        private void OnMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Does nothing unless the entry popup is open.
            if (!this.isOpenActivateView)
                return;

            // If the source is not a FrameworkElement, the tree walk is skipped and the view
            // closes.
            var source = e.OriginalSource as FrameworkElement;

            if (source != null)
            {
                var parent = source.Parent as FrameworkElement;
                // Walks up the logical tree from the clicked element. Reaching an IPopup (its
                // parent or further up), or a root that has a templated parent (content inside a
                // template), keeps the view open; a root with neither closes it.
                while (true)
                {
                    if (parent?.Parent == null)
                    {
                        if (parent?.TemplatedParent == null)
                            break;

                        return;
                    }

                    if (parent is IPopup || parent.Parent is  IPopup)
                        return;

                    parent = parent.Parent as FrameworkElement;
                }
            }

            this.IsOpenActivateView = false;
        }

        protected override void OnWindowActivated(object sender, EventArgs e)
        {
            base.OnWindowActivated(sender, e);

            if (this.isBtnLoading)
                return;

            var data = Clipboard.GetText()?.Trim();
            if (!string.IsNullOrEmpty(data))
            {
                if (data.Length > 20)
                    return;

                if (data.Contains("@"))
                    this.Email = data;
            }
        }

        private void OnClickActivate()
        {
            if (!this.IsCanContinue())
                return;

            // A case-insensitive match of this fixed text in the order code is refused before any
            // request is sent.
            if (this.OrderId.ToLower().Contains("chip-20220825"))
            {
                SetTip(this.GetResourceStringValue("Activate_Code_Unsupported"), true);
                return;
            }

            // Set before any work starts, so another Enter or click is refused by IsCanContinue
            // until the request ends.
            this.IsRegisting = true;

            this.SetTip(this.GetResourceStringValue("register_text_waiting"), false);

            // In the confirm view the same command binds the checked features instead of verifying
            // again. OnBind runs without being awaited and clears IsRegisting itself; if it fails,
            // the failure tip shows and IsRegisting is cleared here.
            if (this.isShowConfirmView)
            {
                UserTracking.SubmitByLastLable(EventCategory.Activate, EventAction.ActivateConfirm);

                this.OnBind().ContinueWith(t =>
                {
                    SetTip(this.GetResourceStringValue("Register_failed_id"), true);
                    this.IsRegisting = false;
                }, TaskContinuationOptions.OnlyOnFaulted);
            }
            else
            {
                UserTracking.SubmitByLastLable(EventCategory.Activate, EventAction.Activate);

                // Old confirm rows are cleared here, because CreateFeatures refills the list from
                // the new result.
                this.FeatureInfos.Clear();

                // Verification and binding block, so they run through
                // FunctionInvoke.InvokeByThread. The first trailing callback shows the failure tip
                // when an exception occurs, and the last one clears IsRegisting.
                FunctionInvoke.InvokeByThread(() =>
                {
                    // Connectivity is checked first. When offline, a tip is shown and no order
                    // request is made.
                    var statusTask = ActivationService.IsHasInternetConnection();
                    statusTask.Wait();
                    if (!statusTask.Result)
                    {
                        SetTip(this.GetResourceStringValue("AU_Not_Stable_Used_Tips"), true);
                        this.IsRegisting = false;
                        return;
                    }

                    var result = ActivationService.Instance.VerifyOrder(this.email, this.orderId);

                    // No orders: the service's last error is shown, or if that is empty,
                    // feature_error formatted with the feature or software name; the attempt is
                    // tracked as failed.
                    if (result == null || result.Orders.Count == 0)
                    {
                        string error = ActivationService.Instance.LastErrorMessage;
                        if (string.IsNullOrEmpty(error))
                            error = string.Format(GetResourceStringValue("feature_error"),
                                IsFeatureView ? FeatureTool.GetFeatureName(this.FeatureType) : GetResourceStringValue("Software_Name"));
                        SetTip(error, true);
                        this.IsRegisting = false;

                        UserTracking.Submit(EventCategory.Activate, EventAction.ActivateAction, "Email: " + this.email + "; Result: False");

                        return;
                    }

                    this.ErrorText = "";

                    // With several orders the user must choose, so the confirm list is built
                    // instead of binding.
                    if (result.Orders.Count > 1)
                    {
                        // The bind button is shown only if at least one returned order is
                        // Activated.
                        this.IsShowBindButton = result.Orders.FindAll(p => p.Status == OrderStatus.Activated).Count > 0;

                        this.CreateFeatures(result);

                        // The singular or plural text is picked by row count; e.g. 3 rows give
                        // "Activate_Tips" formatted with 3.
                        string tip = GetResourceStringValue(this.FeatureInfos.Count > 1 ? "Activate_Tips" : "Activate_Tip");
                        this.ConfirmFeature_Tip = string.Format(tip, this.FeatureInfos.Count);
                        // The entry popup would stay on top of the confirm list: it closes.
                        this.IsOpenActivateView = false;
                        this.IsShowConfirmView = true;
                    }
                    else
                    {
                        // A single order skips the confirm view and is bound directly on this
                        // worker thread.
                        var bindTask = ActivationService.Instance.Bind(this.email, this.OrderId, new List<OrderInfomation>() { result.Orders.First() });
                        string tip = string.Empty;

                        // If the bind result is null or empty, tip stays empty, so SetTip clears
                        // the message while the attempt is still tracked as failed.
                        if (bindTask != null && bindTask.Count > 0)
                        {
                            var info = bindTask.First();
                            switch (info.Status)
                            {
                                // Records the used feature, notifies listeners, saves the config,
                                // waits one second on the worker thread, then closes with a true
                                // result.
                                case OrderStatus.Activated:
                                    UserTracking.Submit(EventCategory.Activate, EventAction.ActivateAction, "Email: " + this.email + "; Result: True");
                                    ActivationService.Instance.BindUsedFeature(info);
                                    EventTool.GetEvent<EventActivationInfoChanged>().Publish();
                                    ActivationService.Instance.SaveConfig();
                                    Thread.Sleep(1000);

                                    this.CloseDialog(true);

                                    return;

                                case OrderStatus.Expired:
                                    tip = GetResourceStringValue("Activate_Expired");
                                    break;

                                case OrderStatus.OutOfCount:
                                    tip = GetResourceStringValue("Activate_Feature_OutOfCount");
                                    break;

                                default:
                                    tip = string.Format(GetResourceStringValue("feature_error"),
                                        IsFeatureView ? FeatureTool.GetFeatureName(this.FeatureType) : GetResourceStringValue("Software_Name"));
                                    break;
                            }
                        }

                        UserTracking.Submit(EventCategory.Activate, EventAction.ActivateAction, "Email: " + this.email + "; Result: False");

                        SetTip(tip, true);
                    }
                }, "Activate", true, (error) =>
                {
                    SetTip(this.GetResourceStringValue("Register_failed_id"), true);
                }, (final) =>
                {
                    this.IsRegisting = false;
                });
            }
        }

        /// <summary>
        /// Builds one row per order on the worker thread, then adds them on the UI thread sorted by
        /// Index: unbound Activated 0, Expired 1, OutOfCount 2, Invalid 3, bound Activated 4.
        /// Example: orders [Expired, Activated bound, Activated unbound] get 1, 4, 0 and show as
        /// unbound, expired, bound. Any other status keeps Index 0 and stays enabled and unchecked.
        /// </summary>
        private void CreateFeatures(UserInfomation infomation)
        {
            var features = new List<FeatureInfoMode>();
            foreach (var order in infomation.Orders)
            {
                var feature = new FeatureInfoMode()
                {
                    FeatureType = order.FeatureType,
                    OrderInfomation = order,
                    IsFullToolKit = order.FeatureType == FeatureType.FullToolKit
                };

                feature.CommandGoPro = new DelegateCommand<object>(this.OnGoPro);

                // - Full-Toolkit Content

                if (feature.IsFullToolKit)
                {
                    // FullToolKitTip is a UI control, so it is created on the main thread.
                    FunctionInvoke.InvokeByMainThread(() =>
                    {
                        feature.ContentFullToolkit = new FullToolKitTip();
                    });
                }

                // - Title

                if (order.FeatureType == FeatureType.FullToolKit)
                    feature.Title = this.GetResourceStringValue("Droick_FullToolkit");
                else
                    feature.Title = this.GetResourceStringValue("Feature_" + FeatureTool.GetFeatureSortNameOfResource(order.FeatureType));

                // - Status

                switch (order.Status)
                {
                    case OrderStatus.Activated:
                        // Activated rows start checked, so OnBind picks them up unless the user
                        // unticks them.
                        feature.IsChecked = true;
                        feature.Index = order.HasBinded ? 4 : 0;
                        feature.Status = this.GetResourceStringValue(order.HasBinded ? "Activate_Actvited" : "Activate_CanActicate");
                        feature.IsBinded = order.HasBinded;
                        break;

                    case OrderStatus.Expired:
                        feature.Index = 1;
                        feature.IsEnabled = false;
                        feature.Status = this.GetResourceStringValue("Activate_Expired");
                        feature.IsShowGoPro = true;
                        break;

                    case OrderStatus.Invalid:
                        feature.Index = 3;
                        feature.IsEnabled = false;
                        feature.Status = this.GetResourceStringValue("");
                        break;

                    case OrderStatus.OutOfCount:
                        feature.Index = 2;
                        feature.IsEnabled = false;
                        feature.Status = this.GetResourceStringValue("Activate_Morethan");
                        feature.IsShowGoPro = true;
                        break;
                }

                features.Add(feature);
            }

            FunctionInvoke.InvokeByMainThread(() =>
            {
                this.FeatureInfos.AddRange(features.OrderBy(p => p.Index));
            });
        }

        /// <summary>
        /// Tags the buy URL by the order's status, opens it, then restores the previous URLManager
        /// module and position so later links keep their tags. Statuses other than Expired and
        /// OutOfCount keep the current tags.
        /// </summary>
        private void OnGoPro(object obj)
        {
            UserTracking.SubmitByLastLable(EventCategory.Activate, EventAction.ActivateGoPro);

            var param = (FeatureInfoMode)obj;

            var lastModuleType = URLManager.LastURLModuleType;
            var lastPositionType = URLManager.LastURLPositionType;

            switch (param.OrderInfomation.Status)
            {
                case OrderStatus.Expired:
                    URLManager.SetSwid(URLModuleType.TokenToExpire, URLPositionType.ActivateMessage);
                    break;

                case OrderStatus.OutOfCount:
                    URLManager.SetSwid(URLModuleType.TokenToAdditioanl, URLPositionType.ActivateMessage);
                    break;
            }

            WebTool.OpenWebPage(URLManager.GetBuyURL((param.FeatureType)));

            URLManager.SetSwid(lastModuleType, lastPositionType);
        }

        /// <summary>
        /// Works only on rows that are checked and whose order is Activated. With none, it just
        /// clears IsRegisting.
        /// </summary>
        private async Task OnBind()
        {
            var features = this.FeatureInfos.Where(p => p.IsChecked == true && p.OrderInfomation.Status == OrderStatus.Activated).ToList();
            if (features.Count != 0)
            {
                var orders = features.Where(p => p.OrderInfomation.HasBinded == false).Select(p => p.OrderInfomation).ToList();
                // If every selected order is already bound, nothing is sent to the server: each is
                // recorded locally, the change is published and saved, and the dialog closes after
                // 3 seconds.
                if (orders.Count == 0)
                {
                    foreach (var o in features)
                    {
                        ActivationService.Instance.BindUsedFeature(o.OrderInfomation.FeatureType, this.email, this.orderId, o.OrderInfomation.OrderId);
                    }

                    EventTool.GetEvent<EventActivationInfoChanged>().Publish();
                    ActivationService.Instance.SaveConfig();

                    UserTracking.Submit(EventCategory.Activate, EventAction.ActivateAction, "Email: " + this.email + "; Result: True");

                    await Task.Delay(3000);

                    this.CloseDialog(true);
                }
                else
                {
                    // Already-bound selections are recorded locally. Only unbound orders are sent
                    // to Bind, which runs on a thread-pool thread.
                    var binded = features.Where(p => p.OrderInfomation.HasBinded).Select(p => p.OrderInfomation).ToList();
                    foreach (var o in binded)
                    {
                        ActivationService.Instance.BindUsedFeature(o.FeatureType, this.email, this.orderId, o.OrderId);
                    }

                    var task = await Task.Run(() => ActivationService.Instance.Bind(this.email, this.orderId, orders));

                    // A null result marks every selected row with the same error and leaves the
                    // dialog open.
                    if (task == null)
                    {
                        UserTracking.Submit(EventCategory.Activate, EventAction.ActivateAction, "Email: " + this.email + "; Result: False");

                        string error = ActivationService.Instance.LastErrorMessage;
                        if (string.IsNullOrEmpty(error))
                            error = string.Format(GetResourceStringValue("feature_error"), GetResourceStringValue("Software_Name"));
                        features.ForEach(p =>
                        {
                            p.IsHasError = true;
                            p.ErrorMessage = error;
                        });
                    }
                    else
                    {
                        UserTracking.Submit(EventCategory.Activate, EventAction.ActivateAction, "Email: " + this.email + "; Result: True");

                        // Each row's flags are reset, then its outcome is looked up by OrderId in
                        // the returned list. A row with no match gets the generic error.
                        foreach (var item in features)
                        {
                            item.IsShowGoPro = false;
                            item.IsBinded = false;
                            item.IsHasError = false;

                            string error = string.Format(GetResourceStringValue("feature_error"), GetResourceStringValue("Software_Name"));
                            var order = task.FirstOrDefault(p => p.OrderId == item.OrderInfomation.OrderId);
                            if (order != null)
                            {
                                if (order.HasBinded)
                                {
                                    ActivationService.Instance.BindUsedFeature(item.OrderInfomation.FeatureType, this.email, this.orderId, order.OrderId);
                                    item.Status = this.GetResourceStringValue("Activate_Actvited");
                                    item.IsBinded = true;
                                    item.IsHasError = false;
                                }
                                else
                                {
                                    if (!string.IsNullOrEmpty(order.Error))
                                    {
                                        if (order.Status == OrderStatus.Expired)
                                        {
                                            // The expire text's {1} placeholder is removed,
                                            // because only the feature name is passed, as {0}.
                                            error = string.Format(GetResourceStringValue("feature_expire").Replace("{1}", ""), FeatureTool.GetFeatureName(item.FeatureType));
                                        }
                                        else if (order.Status == OrderStatus.OutOfCount)
                                        {
                                            error = string.Format(GetResourceStringValue("feature_bind"), FeatureTool.GetFeatureName(item.FeatureType));
                                        }
                                    }
                                    item.IsBinded = false;
                                    item.IsHasError = true;
                                    item.ErrorMessage = error;
                                }
                            }
                            else
                            {
                                item.IsBinded = false;
                                item.IsHasError = true;
                                item.ErrorMessage = error;
                            }
                        }

                        EventTool.GetEvent<EventActivationInfoChanged>().Publish();
                        ActivationService.Instance.SaveConfig();

                        // The dialog closes after 2 seconds only when no row has an error.
                        // Otherwise the rows show their messages and the dialog stays open.
                        if (features.FirstOrDefault(p => p.IsHasError) == null)
                        {
                            await Task.Delay(2000);

                            this.CloseDialog(true);
                        }
                    }
                }
            }

            // Runs on every path that does not throw, including after CloseDialog.
            this.IsRegisting = false;
        }

        private void OnClickCancel()
        {
            this.IsShowConfirmView = false;
        }

        /// <summary>
        /// Checks in order: email, then order code, then a running request. The first failure sets
        /// its tip, except a running request, which fails without a message.
        /// </summary>
        private bool IsCanContinue()
        {
            this.ErrorText = "";

            bool result = true;

            if (string.IsNullOrEmpty(email))
            {
                SetTip(this.GetResourceStringValue("UMS_AlertView_EmailIsNIl"), true);
                result = false;
            }
            else if (string.IsNullOrEmpty(orderId))
            {
                SetTip(this.GetResourceStringValue("register_text_eg"), true);
                result = false;
            }
            else if (this.IsRegisting)
            {
                result = false;
            }

            return result;
        }

        /// <summary>
        /// isError picks the warning brush; false picks the explanatory brush used for the waiting
        /// message.
        /// </summary>
        private void SetTip(string msg, bool isError = true)
        {
            this.ErrorTextForeground = GetResourceBrushValue(isError ? "Brush_Foreground_Warning" : "Brush_Foreground_Explian");
            this.ErrorText = msg;
        }

        #endregion - Methods

        #region - Command

        /// <summary>
        /// Toggles the entry popup, tracks the click, then runs the subclass hook.
        /// </summary>
        private void OnClickActivateNow()
        {
            this.IsOpenActivateView = !this.isOpenActivateView;

            UserTracking.SubmitByLastLable(EventCategory.Activate, EventAction.ActivateShowActivateView);

            this.OnActivateNow();
        }
        protected abstract void OnActivateNow();

        private void OnClickBuyNow()
        {
            UserTracking.SubmitByLastLable(EventCategory.Activate, EventAction.ActivateGoPro);

            this.OnBuyNow();
        }
        protected abstract void OnBuyNow();

        #endregion - Command

        #region - Override

        /// <summary>
        /// The bind button is made visible on every open; a result with several orders may hide it
        /// again.
        /// </summary>
        protected override void DialogOpened()
        {
            this.IsShowBindButton = true;

            base.DialogOpened();
        }

        /// <summary>
        /// Detaches the handlers attached in OnWindowLoaded, so the window no longer calls back
        /// into this view model.
        /// </summary>
        protected override void DialogClosed()
        {
            Keyboard.RemovePreviewKeyDownHandler(this.Window, this.KeyEventHandler);
            Mouse.RemoveMouseDownHandler(this.Window, this.MouseDownHandler);

            base.DialogClosed();
        }

        #endregion - Override
    }
}
