// Stand-in for Jotunn's configuration synchronization, which can't be had here. The server's
// configuration arriving at a client is the host's call ReceiveServerConfiguration, which raises
// the event Jotunn raises then.
using System;
using Jotunn.Utils;

namespace Jotunn.Managers
{
    public class SynchronizationManager
    {
        public static event EventHandler<ConfigurationSynchronizationEventArgs> OnConfigurationSynchronized;

        public static void ReceiveServerConfiguration(bool initialSynchronization)
        {
            OnConfigurationSynchronized?.Invoke(null, new ConfigurationSynchronizationEventArgs(initialSynchronization));
        }
    }
}

namespace Jotunn.Utils
{
    public class ConfigurationSynchronizationEventArgs : EventArgs
    {
        public ConfigurationSynchronizationEventArgs(bool initialSynchronization)
        {
            InitialSynchronization = initialSynchronization;
        }

        public bool InitialSynchronization { get; }
    }
}
