using System;
using System.Collections.Generic;
using Service.RG.Config;

namespace Service.RG.Model
{
    /// <summary>
    /// One order of a licence code: the feature it licenses, its state and its limits.
    /// </summary>
    public class OrderInfomation
    {
        public string OrderId { get; set; }
        public string Email { get; set; }
        public string Code { get; set; }
        public FeatureType FeatureType { get; set; }
        public OrderStatus Status { get; set; }
        public bool HasBinded { get; set; }
        public string Error { get; set; }
        public bool IsLifeTime { get; set; }
        public DateTime? ExpiredTime { get; set; }
        public bool IsHasPCLimit { get; set; }
        public bool IsHasDeviceLimit { get; set; }
        public int MaxPC { get; set; }
        public int UsedPC { get; set; }
        public int MaxDevice { get; set; }
        public int UsedDevice { get; set; }
    }

    /// <summary>
    /// A verified licence code (OrderCode) of an e-mail with its orders.
    /// </summary>
    public class UserInfomation
    {
        public string Email { get; set; }
        public string OrderCode { get; set; }
        public List<OrderInfomation> Orders { get; set; } = new List<OrderInfomation>();
    }
}
