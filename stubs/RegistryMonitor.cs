// Stand-in (working replacement) for the host's registry change monitor. Mono has no change notification,
// so it polls the key's values about every half second, opening and closing the key each time so that
// writes by another process are seen, and raises RegChanged when they differ from the previous poll.
using System;
using System.Linq;
using System.Threading;
using Microsoft.Win32;

namespace BelreNia.DMCore.Win32Events
{
    public sealed class RegistryMonitor
    {
        private readonly RegistryHive hive;
        private readonly string subKey;
        private ManualResetEvent stopEvent = null;

        public event EventHandler RegChanged;

        public RegistryMonitor(RegistryHive hive, string subKey)
        {
            this.hive = hive;
            this.subKey = subKey;
        }

        public void Start()
        {
            ManualResetEvent stop = new ManualResetEvent(false);
            this.stopEvent = stop;
            string previous = this.ReadValues();
            Thread thread = new Thread(() =>
            {
                while (!stop.WaitOne(500))
                {
                    string current = this.ReadValues();
                    if (current != previous)
                    {
                        previous = current;
                        this.RegChanged?.Invoke(this, EventArgs.Empty);
                    }
                }
            });
            thread.IsBackground = true;
            thread.Start();
        }

        public void Stop()
        {
            if (null != this.stopEvent)
            {
                this.stopEvent.Set();
            }
        }

        private string ReadValues()
        {
            using (RegistryKey key = RegistryKey.OpenBaseKey(this.hive, RegistryView.Registry64).OpenSubKey(this.subKey))
            {
                if (null == key)
                {
                    return string.Empty;
                }
                return string.Join("\n", key.GetValueNames().Select(name => name + "=" + key.GetValue(name)));
            }
        }
    }
}
