/*
 * Acts as the COM object PowerPoint loads as the add-in. OnConnection keeps the host Application,
 * publishes it through HostContext and builds the Ribbon1 handler. OnRibbonAction sends each
 * ribbon click to a Ribbon1 method chosen by control id. OnBeginShutdown and OnDisconnection drop
 * that shared state, and OnDisconnection also releases the Application reference. Each callback
 * that logs creates the logger if it does not exist yet, so logging works whichever entry point
 * runs first.
 */
using Extensibility;
using Microsoft.Office.Core;
using Microsoft.Office.Interop.PowerPoint;
using CalraTor.OfficeAddins.Core;
using System;
using System.Diagnostics;
using System.Runtime.InteropServices;

namespace TeldaVex
{
    /// <summary>
    /// COM entry point for the PowerPoint COM add-in.
    /// This class is intentionally thin and delegates command execution
    /// to Ribbon1.
    /// </summary>
    [ComVisible(true)]
    [Guid("903BBDAC-1A72-434F-8869-F4E6E35B62A6")]
    [ProgId("CalraTor.PPTXCOM.Addin")]
    [ComDefaultInterface(typeof(IConnectRibbonCallbacks))]
    [ClassInterface(ClassInterfaceType.None)]
    public sealed class Connect : IDTExtensibility2, IRibbonExtensibility, IConnectRibbonCallbacks
    {
        /// <summary>
        /// Created by the first entry point that needs it and kept after that; PerformCleanup never
        /// clears it.
        /// </summary>
        private ComFileLogger _logger;
        private Application _application;
        private IRibbonUI _ribbonUi;
        /// <summary>
        /// Null before OnConnection and after cleanup; OnRibbonAction builds a new one if a click
        /// arrives in either state.
        /// </summary>
        private Ribbon1 _ribbon;

        public void OnConnection(object application, ext_ConnectMode connectMode, object addInInst, ref Array custom)
        {
            // The logger is made before the try, so a failure in the cast or in the ribbon setup
            // below can still be logged.
            _logger = new ComFileLogger("PPTX");
            _logger.Info("OnConnection called. ConnectMode=" + connectMode);
            // IntPtr.Size is 4 in a 32-bit host and 8 in a 64-bit one, so the logged bitness is 32
            // or 64.
            _logger.Info("Host process=" + Process.GetCurrentProcess().ProcessName + ", Bitness=" + (IntPtr.Size * 8) + ", AssemblyLocation=" + (GetType().Assembly.Location ?? string.Empty));

            try
            {
                // The "as" cast gives null for any object that is not a PowerPoint Application,
                // and that case becomes an exception, so the add-in never runs with a null host.
                _application = application as Application;
                if (_application == null)
                {
                    throw new InvalidOperationException("PowerPoint application object is unavailable.");
                }

                // Shared static state; PerformCleanup sets it back to null.
                HostContext.Application = _application;
                _ribbon = new Ribbon1();
                _ribbon.HandleRibbonLoad();
                _logger.Info("Host app version=" + SafeGetVersion(_application));
                _logger.Info("Initialization succeeded.");
            }
            catch (Exception ex)
            {
                _logger.Error("Initialization failed.", ex);
                // Rethrown after logging, so the failed connection reaches PowerPoint instead of
                // leaving a half-built add-in.
                throw;
            }
        }

        public void OnDisconnection(ext_DisconnectMode removeMode, ref Array custom)
        {
            if (_logger == null)
            {
                _logger = new ComFileLogger("PPTX");
            }
            _logger.Info("OnDisconnection called. RemoveMode=" + removeMode);

            try
            {
                // Cleanup can run twice, once in OnBeginShutdown and once here. That does no harm,
                // because PerformCleanup only assigns nulls.
                PerformCleanup();
            }
            catch (Exception ex)
            {
                _logger.Error("Disconnection cleanup failed.", ex);
            }
            finally
            {
                // Runs even when cleanup throws, so the PowerPoint reference is released on every
                // disconnect; it runs after PerformCleanup, which has already cleared HostContext.
                ComReleaseHelper.FinalRelease(ref _application);
            }
        }

        public void OnAddInsUpdate(ref Array custom)
        {
            if (_logger != null)
            {
                _logger.Info("OnAddInsUpdate called.");
            }
        }

        public void OnStartupComplete(ref Array custom)
        {
            if (_logger != null)
            {
                _logger.Info("OnStartupComplete called.");
            }
        }

        public void OnBeginShutdown(ref Array custom)
        {
            if (_logger != null)
            {
                _logger.Info("OnBeginShutdown called.");
            }

            try
            {
                // Failures here are logged and not rethrown, so shutdown goes on.
                PerformCleanup();
            }
            catch (Exception ex)
            {
                if (_logger != null)
                {
                    _logger.Error("BeginShutdown cleanup failed.", ex);
                }
            }
        }

        public string GetCustomUI(string ribbonID)
        {
            if (_logger == null)
            {
                _logger = new ComFileLogger("PPTX");
            }
            // A null ribbon id is logged as "(null)" and still passed on to Ribbon1.
            _logger.Info("GetCustomUI called. RibbonID=" + (ribbonID ?? "(null)"));

            // Ribbon1 holds the ribbon XML; before OnConnection there is no handler yet, so a
            // fresh one answers.
            return (_ribbon ?? new Ribbon1()).GetCustomUI(ribbonID);
        }

        public void OnRibbonLoad(IRibbonUI ribbonUi)
        {
            if (_logger == null)
            {
                _logger = new ComFileLogger("PPTX");
            }

            _ribbonUi = ribbonUi;
            _logger.Info("Ribbon loaded. RibbonUiNull=" + (_ribbonUi == null));
        }

        public void OnRibbonAction(IRibbonControl control)
        {
            if (_logger == null)
            {
                _logger = new ComFileLogger("PPTX");
            }

            // A null control would throw when its Id is read, so the call logs a warning and does
            // nothing.
            if (control == null)
            {
                _logger.Warning("OnRibbonAction called with null control.");
                return;
            }

            try
            {
                // Covers a click after OnBeginShutdown cleared the handler, or one before
                // OnConnection built it.
                if (_ribbon == null)
                {
                    _logger.Warning("Ribbon handler was null. Reinitializing.");
                    _ribbon = new Ribbon1();
                    _ribbon.HandleRibbonLoad();
                }

                _logger.Info("OnRibbonAction called. ControlId=" + control.Id);

                // The ids must match the control ids in the ribbon XML. Any other id is only
                // logged as a warning.
                switch (control.Id)
                {
                    case "CalraTorTranslate2Button":
                        _ribbon.HandlePowerTranslate();
                        break;
                    case "CalraTorSetPromptButton":
                        _ribbon.HandleSetPrompt();
                        break;
                    case "CalraTorSettingsButton":
                        _ribbon.HandleSettings();
                        break;
                    case "CalraTorGlobalFontScaleUpButton":
                        _ribbon.HandleGlobalFontScaleUp();
                        break;
                    case "CalraTorGlobalFontScaleDownButton":
                        _ribbon.HandleGlobalFontScaleDown();
                        break;
                    default:
                        _logger.Warning("No ribbon action mapped for ControlId=" + control.Id);
                        break;
                }
            }
            catch (Exception ex)
            {
                // Command exceptions are logged and swallowed, so a failing command never
                // propagates back through the ribbon callback.
                _logger.Error("Ribbon action failed: " + control.Id, ex);
            }
        }

        public object GetRibbonImage(IRibbonControl control)
        {
            if (_logger == null)
            {
                _logger = new ComFileLogger("PPTX");
            }

            if (control == null)
            {
                _logger.Warning("GetRibbonImage called with null control.");
                return null;
            }

            try
            {
                string controlId = control.Id;
                // Only these two ids get the app icon; every other id, including an unknown one,
                // gets the logo.
                if (controlId == "CalraTorSetPromptButton" || controlId == "CalraTorSettingsButton")
                {
                    _logger.Info("GetRibbonImage: using app icon for " + control.Id);
                    return RibbonImageHelper.ToPictureDisp(UiAssets.RibbonAppIconImage);
                }
                else
                {
                    _logger.Info("GetRibbonImage: using logo for " + control.Id);
                    return RibbonImageHelper.ToPictureDisp(UiAssets.RibbonLogoImage);
                }
            }
            catch (Exception ex)
            {
                _logger.Error("GetRibbonImage failed for " + control.Id, ex);
                // Falls back to the logo. If converting the logo throws as well, that exception
                // leaves the method.
                return RibbonImageHelper.ToPictureDisp(UiAssets.RibbonLogoImage);
            }
        }

        private static string SafeGetVersion(Application application)
        {
            try
            {
                // Reading Version goes through COM and may throw; both that case and a null
                // application give "(unknown)".
                return application != null ? application.Version : "(unknown)";
            }
            catch
            {
                return "(unknown)";
            }
        }

        /// <summary>
        /// Only drops references and leaves the Application COM object unreleased. OnDisconnection
        /// releases it after this runs.
        /// </summary>
        private void PerformCleanup()
        {
            _ribbonUi = null;
            _ribbon = null;
            HostContext.Application = null;
        }
    }
}
