// Stand-in (working replacement) for the host's registry helper: reads the 64-bit view of a hive through
// Microsoft.Win32.RegistryKey, which under Mono is Mono's own registry.
using Microsoft.Win32;

namespace BelreNia.DMCore.Utilities
{
    public static class RegistryEx
    {
        public sealed class HiveView
        {
            private readonly RegistryHive hive;

            internal HiveView(RegistryHive hive)
            {
                this.hive = hive;
            }

            public bool IsExist(string subKey)
            {
                using (RegistryKey key = this.Open(subKey))
                {
                    return null != key;
                }
            }

            /// <summary>
            /// The value, or null when the key or the value is missing.
            /// </summary>
            public object Get(string subKey, string valueName)
            {
                using (RegistryKey key = this.Open(subKey))
                {
                    return null != key ? key.GetValue(valueName) : null;
                }
            }

            private RegistryKey Open(string subKey)
            {
                return RegistryKey.OpenBaseKey(this.hive, RegistryView.Registry64).OpenSubKey(subKey);
            }
        }

        public static class HCUR
        {
            public static readonly HiveView X64 = new HiveView(RegistryHive.CurrentUser);
        }

        public static class HKLM
        {
            public static readonly HiveView X64 = new HiveView(RegistryHive.LocalMachine);
        }
    }
}
