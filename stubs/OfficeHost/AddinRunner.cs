// Stand-in for Microsoft Office itself: how an Office program loads a COM add-in, shows its ribbon and passes on
// the user's clicks.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Xml.Linq;
using Extensibility;
using Microsoft.Office.Core;
using StandIn.Office;

namespace OfficeHost
{
    /// <summary>
    /// Office's side of one COM add-in: Connect (OnConnection, GetCustomUI, the ribbon's onLoad), Click (the
    /// onAction callback that the ribbon XML names for a visible button), Disconnect (OnBeginShutdown,
    /// OnDisconnection).
    /// </summary>
    public sealed class AddinRunner
    {
        /// <summary>The add-in each Office program loads, by the ProgId it is registered under.</summary>
        private static readonly IReadOnlyDictionary<string, string> ProgIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "excel", "CalraTor.XLSXCOM.Addin" },
            { "word", "CalraTor.DOCXCOM.Addin" },
            { "powerpoint", "CalraTor.PPTXCOM.Addin" }
        };

        /// <summary>The ribbon each Office program asks the add-in's GetCustomUI for.</summary>
        private static readonly IReadOnlyDictionary<string, string> RibbonIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "excel", "Microsoft.Excel.Workbook" },
            { "word", "Microsoft.Word.Document" },
            { "powerpoint", "Microsoft.PowerPoint.Presentation" }
        };

        private readonly string _ribbonId;
        private readonly Dictionary<string, string> _buttonActions = new Dictionary<string, string>(StringComparer.Ordinal);
        private Array _custom = new object[0];

        /// <summary>Creates the add-in that the kind's ProgId names (excel, word or powerpoint).</summary>
        public AddinRunner(string kind)
        {
            Addin = CreateAddin(ProgIds[kind]);
            _ribbonId = RibbonIds[kind];
        }

        /// <summary>The add-in's Connect object.</summary>
        public object Addin { get; }

        public string CustomUI { get; private set; }

        public RibbonUI RibbonUI { get; } = new RibbonUI();

        public void Connect(object application)
        {
            IDTExtensibility2 extensibility = (IDTExtensibility2)Addin;
            extensibility.OnConnection(application, ext_ConnectMode.ext_cm_Startup, null, ref _custom);
            CustomUI = (Addin as IRibbonExtensibility)?.GetCustomUI(_ribbonId);
            if (string.IsNullOrEmpty(CustomUI))
            {
                return;
            }

            XElement root = XDocument.Parse(CustomUI).Root;
            foreach (XElement control in root.Descendants().Where(e => e.Attribute("id") != null && e.Attribute("onAction") != null))
            {
                // Office shows no hidden control, so a hidden one cannot be clicked.
                if (!control.AncestorsAndSelf().Any(e => string.Equals((string)e.Attribute("visible"), "false", StringComparison.OrdinalIgnoreCase)))
                {
                    _buttonActions[(string)control.Attribute("id")] = (string)control.Attribute("onAction");
                }
            }

            string onLoad = (string)root.Attribute("onLoad");
            if (!string.IsNullOrEmpty(onLoad))
            {
                Invoke(onLoad, typeof(IRibbonUI), RibbonUI);
            }
        }

        /// <summary>False when the ribbon shows no button with that id.</summary>
        public bool Click(string buttonId)
        {
            string onAction;
            if (buttonId == null || !_buttonActions.TryGetValue(buttonId, out onAction))
            {
                return false;
            }

            Invoke(onAction, typeof(IRibbonControl), new RibbonControl(buttonId));
            return true;
        }

        public void Disconnect()
        {
            IDTExtensibility2 extensibility = (IDTExtensibility2)Addin;
            extensibility.OnBeginShutdown(ref _custom);
            extensibility.OnDisconnection(ext_DisconnectMode.ext_dm_HostShutdown, ref _custom);
        }

        private void Invoke(string callback, Type parameterType, object argument)
        {
            MethodInfo method = Addin.GetType().GetMethod(callback, BindingFlags.Public | BindingFlags.Instance, null, new[] { parameterType }, null);
            if (method == null)
            {
                throw new MissingMethodException(Addin.GetType().FullName, callback);
            }

            try
            {
                method.Invoke(Addin, new[] { argument });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
        }

        /// <summary>The add-in class whose [ProgId] matches, from the assemblies loaded or beside OfficeHost.</summary>
        private static object CreateAddin(string progId)
        {
            foreach (Assembly assembly in CandidateAssemblies())
            {
                Type[] types;
                try
                {
                    types = assembly.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    types = ex.Types.Where(t => t != null).ToArray();
                }

                Type type = types.FirstOrDefault(t => string.Equals(t.GetCustomAttribute<ProgIdAttribute>()?.Value, progId, StringComparison.OrdinalIgnoreCase));
                if (type != null)
                {
                    return Activator.CreateInstance(type);
                }
            }

            throw new InvalidOperationException("No add-in is registered as " + progId + ".");
        }

        private static IEnumerable<Assembly> CandidateAssemblies()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                yield return assembly;
            }

            foreach (string file in Directory.GetFiles(AppDomain.CurrentDomain.BaseDirectory, "*.dll"))
            {
                Assembly assembly = null;
                try
                {
                    assembly = Assembly.LoadFrom(file);
                }
                catch (BadImageFormatException)
                {
                }

                if (assembly != null)
                {
                    yield return assembly;
                }
            }
        }
    }
}
