using Microsoft.Win32;

namespace RegistryLib
{
    /// <summary>
    /// The registry hive a Register reads from.
    /// </summary>
    public enum RegDomain
    {
        HKEY_CLASSES_ROOT,
        HKEY_CURRENT_USER,
        HKEY_LOCAL_MACHINE,
        HKEY_USERS,
        HKEY_CURRENT_CONFIG
    }

    /// <summary>
    /// Reads values of one sub key of a hive.
    /// </summary>
    public class Register
    {
        private readonly string _subKey;
        private readonly RegDomain _domain;

        public Register(string subKey, RegDomain domain)
        {
            _subKey = subKey.TrimEnd('\\');
            _domain = domain;
        }

        private RegistryKey OpenHive()
        {
            switch (_domain)
            {
                case RegDomain.HKEY_CLASSES_ROOT: return Registry.ClassesRoot;
                case RegDomain.HKEY_LOCAL_MACHINE: return Registry.LocalMachine;
                case RegDomain.HKEY_USERS: return Registry.Users;
                case RegDomain.HKEY_CURRENT_CONFIG: return Registry.CurrentConfig;
                default: return Registry.CurrentUser;
            }
        }

        public bool IsSubKeyExist()
        {
            using (RegistryKey key = OpenHive().OpenSubKey(_subKey))
            {
                return key != null;
            }
        }

        /// <summary>
        /// The value stored under name, or null when the sub key or the value is missing.
        /// </summary>
        public object ReadRegeditKey(string name)
        {
            using (RegistryKey key = OpenHive().OpenSubKey(_subKey))
            {
                return key == null ? null : key.GetValue(name);
            }
        }
    }
}
