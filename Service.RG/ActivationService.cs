using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using LogLib;
using PathConfig;
using SecurityLib;
using SerializerLib;
using Service.RG.Config;
using Service.RG.Model;
using SoftwareConfig;

namespace Service.RG
{
    /// <summary>
    /// Verifies and binds licence codes with the licence server, and keeps the local state: the
    /// verified codes with their orders, and which order each feature uses. The state is saved
    /// by SaveConfig, serialized and encrypted, and loaded when the service is created.
    /// </summary>
    public class ActivationService
    {
        private static ActivationService _instance;
        private static readonly HttpClient Client = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
        private readonly object _lock = new object();
        private ActivationState _state;

        public static ActivationService Instance
        {
            get { return _instance ?? (_instance = new ActivationService()); }
        }

        public static string ConfigFilePath
        {
            get { return Path.Combine(PathProvider.GetAppConfigPath(), "activation.dat"); }
        }

        /// <summary>The text of the last refusal or failure.</summary>
        public string LastErrorMessage { get; private set; }

        public ActivationService()
        {
            string text = File.Exists(ConfigFilePath) ? AESManage.AESDecrypt(File.ReadAllText(ConfigFilePath), false) : "";
            _state = (string.IsNullOrEmpty(text) ? null : SerializerHelper.DeserializeObject<ActivationState>(text)) ?? new ActivationState();
        }

        /// <summary>Whether the licence server answers.</summary>
        public static async Task<bool> IsHasInternetConnection()
        {
            try
            {
                using (HttpResponseMessage response = await Client.GetAsync(ActivationSettings.Current.LicenseServer + "ping").ConfigureAwait(false))
                {
                    return response.IsSuccessStatusCode;
                }
            }
            catch (Exception ex)
            {
                LogMessager.WriteInfo("Licence server not reached: " + ex.Message);
                return false;
            }
        }

        /// <summary>
        /// Asks the server for the orders of a code; null when it refuses (its text goes to
        /// LastErrorMessage). A verified code is kept with its orders.
        /// </summary>
        public UserInfomation VerifyOrder(string email, string code)
        {
            UserInfomation user = Post<UserInfomation>("verify", new { Email = email, Code = code, ComputerId = SoftwareInfo.GetComputerCpuID() });
            if (user == null)
            {
                return null;
            }
            user.Email = email;
            user.OrderCode = code;
            user.Orders.ForEach(order => { order.Email = email; order.Code = code; });
            lock (_lock)
            {
                _state.Users.RemoveAll(u => u.Email == email && u.OrderCode == code);
                _state.Users.Add(user);
            }
            return user;
        }

        /// <summary>
        /// Binds orders of a code to this computer; the server's answer for each order, or null
        /// when it refuses.
        /// </summary>
        public List<OrderInfomation> Bind(string email, string code, List<OrderInfomation> orders)
        {
            var request = new { Email = email, Code = code, ComputerId = SoftwareInfo.GetComputerCpuID(), OrderIds = orders.Select(o => o.OrderId).ToList() };
            List<OrderInfomation> bound = Post<List<OrderInfomation>>("bind", request);
            if (bound == null)
            {
                return null;
            }
            lock (_lock)
            {
                UserInfomation user = _state.Users.FirstOrDefault(u => u.Email == email && u.OrderCode == code);
                foreach (OrderInfomation order in bound)
                {
                    order.Email = email;
                    order.Code = code;
                    if (user != null)
                    {
                        user.Orders.RemoveAll(o => o.OrderId == order.OrderId);
                        user.Orders.Add(order);
                    }
                }
            }
            return bound;
        }

        public void BindUsedFeature(OrderInfomation info)
        {
            BindUsedFeature(info.FeatureType, info.Email, info.Code, info.OrderId);
        }

        /// <summary>The feature uses this order of the code from now on.</summary>
        public void BindUsedFeature(FeatureType featureType, string email, string code, string orderId)
        {
            lock (_lock)
            {
                _state.UsedOrders.RemoveAll(u => u.FeatureType == featureType);
                _state.UsedOrders.Add(new UsedOrder { FeatureType = featureType, Email = email, Code = code, OrderId = orderId });
            }
        }

        /// <summary>
        /// The order the feature uses; a feature with no order of its own in use is covered by the
        /// Full Toolkit order in use. Null when neither is.
        /// </summary>
        public OrderInfomation GetUsedFeatureInfo(FeatureType featureType)
        {
            lock (_lock)
            {
                return UsedOrderOf(featureType) ?? UsedOrderOf(FeatureType.FullToolKit);
            }
        }

        private OrderInfomation UsedOrderOf(FeatureType featureType)
        {
            UsedOrder used = _state.UsedOrders.FirstOrDefault(u => u.FeatureType == featureType);
            return used == null ? null : Orders().FirstOrDefault(o => o.OrderId == used.OrderId && o.Code == used.Code && o.Email == used.Email);
        }

        /// <summary>Every known order of the feature (never null).</summary>
        public List<OrderInfomation> GetAllFeatureInfo(FeatureType featureType)
        {
            lock (_lock)
            {
                return Orders().Where(o => o.FeatureType == featureType).ToList();
            }
        }

        public List<UserInfomation> GetAllUser()
        {
            lock (_lock)
            {
                Orders();
                return _state.Users.ToList();
            }
        }

        /// <summary>Drops a code and the features' uses of its orders.</summary>
        public void UnbindUser(string email, string code)
        {
            lock (_lock)
            {
                _state.Users.RemoveAll(u => u.Email == email && u.OrderCode == code);
                _state.UsedOrders.RemoveAll(u => u.Email == email && u.Code == code);
            }
        }

        /// <summary>Whether any feature uses an order.</summary>
        public bool HasBindInfo()
        {
            lock (_lock)
            {
                return _state.UsedOrders.Count > 0;
            }
        }

        public void SaveConfig()
        {
            lock (_lock)
            {
                File.WriteAllText(ConfigFilePath, AESManage.AESEncrypt(SerializerHelper.SerializerObject(_state), false));
            }
        }

        /// <summary>All orders, an order past its expiry date marked Expired.</summary>
        private IEnumerable<OrderInfomation> Orders()
        {
            List<OrderInfomation> orders = _state.Users.SelectMany(u => u.Orders).ToList();
            foreach (OrderInfomation order in orders)
            {
                if (!order.IsLifeTime && order.ExpiredTime.HasValue && order.ExpiredTime.Value < DateTime.Now)
                {
                    order.Status = OrderStatus.Expired;
                }
            }
            return orders;
        }

        /// <summary>
        /// Posts a JSON request to the licence server; the answer as T, or default when the
        /// server refuses or cannot be reached, with the reason in LastErrorMessage.
        /// </summary>
        private T Post<T>(string path, object request) where T : class
        {
            try
            {
                var content = new StringContent(SerializerHelper.SerializerObject(request), Encoding.UTF8, "application/json");
                using (HttpResponseMessage response = Client.PostAsync(ActivationSettings.Current.LicenseServer + path, content).Result)
                {
                    string body = response.Content.ReadAsStringAsync().Result;
                    if (response.IsSuccessStatusCode)
                    {
                        LastErrorMessage = "";
                        return SerializerHelper.DeserializeObject<T>(body);
                    }
                    ServerError error = SerializerHelper.DeserializeObject<ServerError>(body);
                    LastErrorMessage = error != null && !string.IsNullOrEmpty(error.Message) ? error.Message : response.ReasonPhrase;
                }
            }
            catch (Exception ex)
            {
                LastErrorMessage = (ex.InnerException ?? ex).Message;
                LogMessager.WriteInfo("Licence server request " + path + " failed: " + LastErrorMessage);
            }
            return null;
        }

        private class ServerError
        {
            public string Message { get; set; }
        }
    }

    /// <summary>The saved state of the activation service.</summary>
    public class ActivationState
    {
        public List<UserInfomation> Users { get; set; } = new List<UserInfomation>();
        public List<UsedOrder> UsedOrders { get; set; } = new List<UsedOrder>();
    }

    /// <summary>Which order of which code a feature uses.</summary>
    public class UsedOrder
    {
        public FeatureType FeatureType { get; set; }
        public string Email { get; set; }
        public string Code { get; set; }
        public string OrderId { get; set; }
    }
}
