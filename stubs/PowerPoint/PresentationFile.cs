// Stand-in for Microsoft PowerPoint itself: opening and saving a presentation, here a plain JSON file in the form
// of PresentationDocument's public properties.
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace StandIn.PowerPoint
{
    public static class PresentationFile
    {
        public static PowerPointApplication Load(string path)
        {
            PresentationDocument presentation = new JavaScriptSerializer().Deserialize<PresentationDocument>(File.ReadAllText(path, Encoding.UTF8));
            presentation.FullName = Path.GetFullPath(path);
            presentation.Name = Path.GetFileName(path);
            return new PowerPointApplication(presentation);
        }

        public static void Save(PowerPointApplication application, string path)
        {
            File.WriteAllText(path, new JavaScriptSerializer().Serialize(application.Presentation), new UTF8Encoding(false));
        }
    }
}
