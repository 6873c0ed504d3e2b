// Stand-in for Microsoft Office itself: the document kinds OfficeHost opens, each with the JSON load and save of
// its in-memory application.
using System;
using System.Collections.Generic;

namespace OfficeHost
{
    /// <summary>Load reads a document file into a new in-memory application; Save writes that application's document back to the file.</summary>
    public sealed class DocumentKind
    {
        public DocumentKind(Func<string, object> load, Action<object, string> save)
        {
            Load = load;
            Save = save;
        }

        public Func<string, object> Load { get; }

        public Action<object, string> Save { get; }
    }

    public static class Documents
    {
        /// <summary>Kind (as written on the command line) to its load and save.</summary>
        public static readonly Dictionary<string, DocumentKind> Kinds = new Dictionary<string, DocumentKind>(StringComparer.OrdinalIgnoreCase)
        {
            { "excel", new DocumentKind(StandIn.Excel.WorkbookFile.Load, (application, path) => StandIn.Excel.WorkbookFile.Save((StandIn.Excel.ExcelApplication)application, path)) },
            { "word", new DocumentKind(StandIn.Word.WordJson.Load, StandIn.Word.WordJson.Save) },
            { "powerpoint", new DocumentKind(StandIn.PowerPoint.PresentationFile.Load, (application, path) => StandIn.PowerPoint.PresentationFile.Save((StandIn.PowerPoint.PowerPointApplication)application, path)) },
        };
    }
}
