// Stand-in for Microsoft Office itself: the Office program a user runs. It opens a document (plain JSON), loads the
// kind's COM add-in, clicks the given ribbon buttons in turn, closes the add-in and saves the document back.
using System;

namespace OfficeHost
{
    public static class Program
    {
        private const string Usage = "Usage: mono OfficeHost.exe excel|word|powerpoint <document.json> <buttonId>...";

        [STAThread]
        public static int Main(string[] args)
        {
            DocumentKind kind;
            if (args.Length < 2 || !Documents.Kinds.TryGetValue(args[0], out kind))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            try
            {
                object application = kind.Load(args[1]);
                AddinRunner runner = new AddinRunner(args[0]);
                runner.Connect(application);
                int exitCode = 0;
                try
                {
                    for (int i = 2; i < args.Length; i++)
                    {
                        if (!runner.Click(args[i]))
                        {
                            Console.Error.WriteLine("The ribbon shows no button " + args[i] + ".");
                            exitCode = 1;
                        }
                    }
                }
                finally
                {
                    runner.Disconnect();
                }

                kind.Save(application, args[1]);
                return exitCode;
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine(ex.GetType().Name + ": " + ex.Message);
                return 1;
            }
        }
    }
}
