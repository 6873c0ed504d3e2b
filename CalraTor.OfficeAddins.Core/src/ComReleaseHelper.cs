/*
 * Releases COM runtime-callable wrappers and clears the caller's reference in one step, with one
 * overload for typed references and one for plain object variables. Non-COM objects are only set
 * to null, and release failures are swallowed.
 */
using System.Runtime.InteropServices;

namespace CalraTor.OfficeAddins.Core
{
    public static class ComReleaseHelper
    {
        public static void FinalRelease<T>(ref T comObject) where T : class
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    // Drops the wrapper's reference count to zero. Any other managed reference to
                    // the same wrapper becomes unusable afterwards.
                    Marshal.FinalReleaseComObject(comObject);
                }
            }
            catch
            {
                // best effort
            }
            finally
            {
                // Runs even when the release throws, so the caller never keeps a reference to a
                // released wrapper.
                comObject = null;
            }
        }

        public static void FinalReleaseObject(ref object comObject)
        {
            if (comObject == null)
            {
                return;
            }

            try
            {
                if (Marshal.IsComObject(comObject))
                {
                    Marshal.FinalReleaseComObject(comObject);
                }
            }
            catch
            {
                // best effort
            }
            finally
            {
                comObject = null;
            }
        }
    }
}
