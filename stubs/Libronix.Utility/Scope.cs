// Stand-in for part of the Libronix.Utility library, which no registry serves: only what the client calls.
using System;

namespace Libronix.Utility
{
    /// <summary>
    /// Runs an action when it is disposed.
    /// </summary>
    public sealed class Scope : IDisposable
    {
        public static Scope Create(Action onDispose)
        {
            return new Scope(onDispose);
        }

        public void Dispose()
        {
            m_onDispose?.Invoke();
            m_onDispose = null;
        }

        private Scope(Action onDispose)
        {
            m_onDispose = onDispose;
        }

        private Action m_onDispose;
    }
}
