// Stand-in for Eto.Forms: the running application (none until the host creates one, as in Eto, so Instance is null
// here unless a host makes one; AsyncInvoke then runs the action at once) and a form's client size and disposed state.
using System;

namespace Eto.Forms
{
    public class Application
    {
        public Application() { Instance = this; }

        /// <summary>The running application; null when no host has made one.</summary>
        public static Application Instance { get; private set; }

        /// <summary>Runs the action on the UI thread: here there is one thread, so it runs now.</summary>
        public void AsyncInvoke(Action action) => action();
    }

    public class Form : IDisposable
    {
        public Eto.Drawing.Size ClientSize { get; set; }
        public bool IsDisposed { get; private set; }
        public void Dispose() => IsDisposed = true;
    }
}
