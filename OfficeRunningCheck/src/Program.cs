/*
 * Finds which of Word, Excel, PowerPoint and Outlook have running processes, returns exit code 0
 * if none are found, and otherwise shows a warning listing them and returns a distinct nonzero
 * code.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Windows.Forms;

internal static class Program
{
    /// <summary>
    /// Exit code returned whenever at least one listed Office process is found, so the caller can
    /// tell it apart from 0.
    /// </summary>
    private const int OfficeRunningExitCode = 17001;

    [STAThread]
    private static int Main(string[] args)
    {
        // The arguments are joined with spaces to name the operation in the caption and message,
        // so args "Setup" and "Tool" give "Setup Tool".
        string operationName = args.Length == 0 ? "CalraTor Office Add-ins" : string.Join(" ", args);
        List<string> runningApps = GetRunningApps();
        if (runningApps.Count == 0)
        {
            return 0;
        }

        string names = string.Join(", ", runningApps);
        string message = "Close these Microsoft Office applications before continuing: "
            + names
            + "." + Environment.NewLine + Environment.NewLine
            + operationName + " cannot uninstall while an Office host is still running because its COM add-ins are loaded in-process.";

        // Any exception from showing the dialog is swallowed, so the exit code is still returned.
        try
        {
            MessageBox.Show(message, operationName, MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        catch
        {
        }

        return OfficeRunningExitCode;
    }

    private static List<string> GetRunningApps()
    {
        var candidates = new[]
        {
            new { ProcessName = "WINWORD", FriendlyName = "Microsoft Word" },
            new { ProcessName = "EXCEL", FriendlyName = "Microsoft Excel" },
            new { ProcessName = "POWERPNT", FriendlyName = "Microsoft PowerPoint" },
            new { ProcessName = "OUTLOOK", FriendlyName = "Microsoft Outlook" }
        };

        // The names keep the order of the candidates, and an application appears once however many
        // of its processes are running.
        return candidates
            .Where(candidate => Process.GetProcessesByName(candidate.ProcessName).Length > 0)
            .Select(candidate => candidate.FriendlyName)
            .ToList();
    }
}
