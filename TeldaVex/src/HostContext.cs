/*
 * Gives static code access to the host's PowerPoint Application. The setter stores it weakly, so
 * this class never keeps it alive, and the getter yields null when nothing was set or the object
 * has been collected.
 */
using System;
using Microsoft.Office.Interop.PowerPoint;

namespace TeldaVex
{
    /// <summary>
    /// Holds a weak reference to the PowerPoint application object of the host.
    /// </summary>
    internal static class HostContext
    {
        private static WeakReference<Application> _applicationRef;

        internal static Application Application
        {
            get
            {
                if (_applicationRef == null)
                {
                    return null;
                }

                if (!_applicationRef.TryGetTarget(out var app))
                {
                    return null;
                }

                return app;
            }
            set
            {
                // Setting null clears the stored reference.
                _applicationRef = value == null
                    ? null
                    : new WeakReference<Application>(value);
            }
        }
    }
}
