// Stand-in (host part) for the host's hidden window, which tells modules that the session is ending.
using System;
using System.Collections.Generic;

namespace BelreNia.DMCore.Win32Events
{
    public sealed class InvisibleForm
    {
        private readonly List<Action<int>> shutdownActions = new List<Action<int>>();

        public void AddShutdownAction(Action<int> action)
        {
            this.shutdownActions.Add(action);
        }

        /// <summary>
        /// Called by the host at shutdown: runs each module's action with the signal.
        /// </summary>
        public void RunShutdownActions(int signal)
        {
            foreach (Action<int> action in this.shutdownActions)
            {
                action(signal);
            }
        }
    }
}
