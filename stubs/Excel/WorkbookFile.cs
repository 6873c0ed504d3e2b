// Stand-in for Microsoft Excel itself: opening and saving a workbook, here a plain JSON file in the form of
// WorkbookDocument's public properties.
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace StandIn.Excel
{
    public static class WorkbookFile
    {
        public static ExcelApplication Load(string path)
        {
            WorkbookDocument workbook = new JavaScriptSerializer().Deserialize<WorkbookDocument>(File.ReadAllText(path, Encoding.UTF8));
            workbook.FullName = Path.GetFullPath(path);
            workbook.Name = Path.GetFileName(path);
            return new ExcelApplication(workbook);
        }

        public static void Save(ExcelApplication application, string path)
        {
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(application.Workbook), new UTF8Encoding(false));
        }
    }
}
