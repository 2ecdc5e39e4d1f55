using System;
using System.IO;
using SerializerLib;

namespace Service.RG.Config
{
    /// <summary>
    /// The addresses the activation service uses, read from Service.RG.settings.json beside the
    /// assembly: the licence server and the buy page.
    /// </summary>
    public class ActivationSettings
    {
        private static ActivationSettings _current;

        public string LicenseServer { get; set; } = "";
        public string BuyPage { get; set; } = "";

        public static ActivationSettings Current
        {
            get
            {
                if (_current == null)
                {
                    string file = Path.Combine(Path.GetDirectoryName(typeof(ActivationSettings).Assembly.Location), "Service.RG.settings.json");
                    _current = (File.Exists(file) ? SerializerHelper.DeserializeObject<ActivationSettings>(File.ReadAllText(file)) : null) ?? new ActivationSettings();
                }
                return _current;
            }
        }
    }
}
