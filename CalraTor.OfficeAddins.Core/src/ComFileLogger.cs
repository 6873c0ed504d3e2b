/*
 * Writes timestamped log lines to a per-folder file under local application data, and copies each
 * entry into the current user's registry when a per-user switch is on. Info, Warning and Error all
 * go through Write. Write builds one line, appends it to the file under a lock, then passes the
 * same line to the registry path. The registry path reads the Enabled switch on every call. If it
 * is on, it updates a key with Last* values plus timestamped Entry_ values, and a managed
 * diagnostics key with a rolling RecentTrace list. Failures while writing the file or the registry
 * are swallowed.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace CalraTor.OfficeAddins.Core
{
    public sealed class ComFileLogger
    {
        /// <summary>
        /// Static, so every instance shares one lock. Appends from loggers for different folders
        /// are therefore serialized within the process.
        /// </summary>
        private static readonly object Sync = new object();
        private readonly string _logPath;
        private readonly string _registryConfigSubKey;
        private readonly string _registryLogSubKey;
        private readonly string _diagnosticsSubKey;

        public ComFileLogger(string appFolder)
        {
            // Null or blank falls back to "General". The trimmed name becomes both the log
            // directory and a segment of all three registry paths, so " Word " maps to Logs\Word
            // and OfficeAddins\Word\....
            var folderName = string.IsNullOrWhiteSpace(appFolder) ? "General" : appFolder.Trim();
            var root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CalraTor",
                "Logs",
                folderName);

            // Unlike the write methods, a failure here propagates out of the constructor.
            Directory.CreateDirectory(root);
            _logPath = Path.Combine(root, "com-addin.log");
            _registryConfigSubKey = @"Software\CalraTor\Support\OfficeAddins\" + folderName + @"\RegistryDiagnostics";
            _registryLogSubKey = @"Software\CalraTor\Support\OfficeAddins\" + folderName + @"\RegistryLog";
            _diagnosticsSubKey = @"Software\CalraTor\Support\OfficeAddins\" + folderName + @"\Managed";
        }

        public string LogPath
        {
            get { return _logPath; }
        }

        public void Info(string message)
        {
            Write("INFO", message, null);
        }

        public void Warning(string message)
        {
            Write("WARN", message, null);
        }

        public void Error(string message, Exception ex)
        {
            Write("ERROR", message, ex);
        }

        private void Write(string level, string message, Exception ex)
        {
            var line = BuildLine(level, message, ex);
            // The registry mirroring below runs even when this append fails.
            try
            {
                lock (Sync)
                {
                    File.AppendAllText(_logPath, line + Environment.NewLine, Encoding.UTF8);
                }
            }
            catch
            {
                // best effort only
            }

            WriteRegistry(level, message, ex, line);
        }

        private static string BuildLine(string level, string message, Exception ex)
        {
            // Local time with milliseconds, while the registry timestamps use UTC.
            var timestamp = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            var safeMessage = message ?? string.Empty;
            if (ex == null)
            {
                return timestamp + " [" + level + "] " + safeMessage;
            }

            // With an exception the entry spans several lines: the header line, then the
            // exception's full ToString output.
            return timestamp + " [" + level + "] " + safeMessage + Environment.NewLine + ex;
        }

        private void WriteRegistry(string level, string message, Exception ex, string line)
        {
            try
            {
                // The switch is reread on every write, so changing it takes effect without
                // restarting.
                if (!IsRegistryLoggingEnabled())
                {
                    return;
                }

                // Both writes share one try, so an exception in the simple log key skips the
                // diagnostics key.
                WriteSimpleLogRegistry(level, message, ex, line);
                WriteDiagnosticsRegistry(level, message, ex, line);
            }
            catch
            {
            }
        }

        private bool IsRegistryLoggingEnabled()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(_registryConfigSubKey, false))
                {
                    if (key == null)
                    {
                        return false;
                    }

                    // A missing key or a value that fails to parse leaves logging off.
                    return ReadBoolValue(key, "Enabled", false);
                }
            }
            catch
            {
                return false;
            }
        }

        private void WriteSimpleLogRegistry(string level, string message, Exception ex, string line)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(_registryLogSubKey))
            {
                if (key == null)
                {
                    return;
                }

                // The "o" round-trip format keeps the full UTC timestamp, including its kind.
                key.SetValue("LastWriteUtc", DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
                key.SetValue("LastLevel", level ?? string.Empty, RegistryValueKind.String);
                key.SetValue("LastMessage", Limit(message, 2048), RegistryValueKind.String);
                key.SetValue("LastException", ex == null ? string.Empty : Limit(ex.ToString(), 8192), RegistryValueKind.String);
                key.SetValue("LastLogPath", _logPath ?? string.Empty, RegistryValueKind.String);

                // The name carries a fixed-width, zero-padded UTC timestamp, so ordinal sorting in
                // PruneRegistryEntries is chronological. Two writes in the same millisecond share
                // a name, and the later one overwrites the earlier.
                var entryName = "Entry_" + DateTime.UtcNow.ToString("yyyyMMdd_HHmmss_fff");
                key.SetValue(entryName, Limit(line, 8192), RegistryValueKind.String);
                PruneRegistryEntries(key);
            }
        }

        private void WriteDiagnosticsRegistry(string level, string message, Exception ex, string line)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(_diagnosticsSubKey))
            {
                if (key == null)
                {
                    return;
                }

                key.SetValue("LastManagedWriteUtc", DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
                key.SetValue("LastManagedLevel", level ?? string.Empty, RegistryValueKind.String);
                key.SetValue("LastManagedMessage", Limit(message, 4096), RegistryValueKind.String);
                key.SetValue("LastManagedException", ex == null ? string.Empty : Limit(ex.ToString(), 16384), RegistryValueKind.String);
                key.SetValue("LastManagedLogPath", _logPath ?? string.Empty, RegistryValueKind.String);
                key.SetValue("ManagedSuggestedNextStep", BuildManagedNextStep(level, ex), RegistryValueKind.String);
                // The same line is capped at 8192 characters, as in the simple log key.
                AppendRecentTrace(key, Limit(line, 8192));
            }
        }

        private static void AppendRecentTrace(RegistryKey key, string line)
        {
            // If RecentTrace is absent or is not a multi-string, the cast yields null and the list
            // restarts empty.
            var existing = key.GetValue("RecentTrace") as string[];
            var values = existing == null ? new List<string>() : new List<string>(existing);
            values.Add(line ?? string.Empty);
            // Keeps only the newest 40 lines, dropping from the front. For example, 40 stored
            // lines plus one new line removes the oldest.
            while (values.Count > 40)
            {
                values.RemoveAt(0);
            }

            key.SetValue("RecentTrace", values.ToArray(), RegistryValueKind.MultiString);
        }

        /// <summary>
        /// Picks a hint from the level, ignoring case. The exception changes the hint only for
        /// ERROR.
        /// </summary>
        private static string BuildManagedNextStep(string level, Exception ex)
        {
            if (string.Equals(level, "ERROR", StringComparison.OrdinalIgnoreCase))
            {
                if (ex != null)
                {
                    return "Open LastManagedLogPath first. If support enabled registry diagnostics, compare the managed and native support keys for the same host.";
                }

                return "Review RecentTrace and LastManagedLogPath. If support enabled registry diagnostics, compare the latest managed and native support entries for this host.";
            }

            if (string.Equals(level, "WARN", StringComparison.OrdinalIgnoreCase))
            {
                return "Check whether the warned code path is expected. If the add-in still fails, review the file log and, if enabled, compare the support registry traces for the same host.";
            }

            return "Managed logging is active. If Office still does not respond, review the file log and, if enabled, compare the hidden support registry traces for native activation and managed execution.";
        }

        private static void PruneRegistryEntries(RegistryKey key)
        {
            var valueNames = key.GetValueNames();
            // The threshold counts every value name, including the five Last* values. Pruning
            // starts only above 80 names, then trims Entry_ values to the newest 60. For example,
            // 5 Last* values plus 76 entries makes 81 names, so the 16 oldest entries are deleted.
            if (valueNames == null || valueNames.Length <= 80)
            {
                return;
            }

            var entries = new List<string>();
            foreach (var valueName in valueNames)
            {
                if (valueName != null && valueName.StartsWith("Entry_", StringComparison.Ordinal))
                {
                    entries.Add(valueName);
                }
            }

            entries.Sort(StringComparer.Ordinal);
            var removeCount = entries.Count - 60;
            if (removeCount <= 0)
            {
                return;
            }

            for (var i = 0; i < removeCount; i++)
            {
                key.DeleteValue(entries[i], false);
            }
        }

        /// <summary>
        /// Returns empty for null and otherwise cuts to at most maxLength UTF-16 characters.
        /// </summary>
        private static string Limit(string value, int maxLength)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= maxLength)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, maxLength);
        }

        /// <summary>
        /// A nonzero DWORD means true. A string is tried as an integer first, then as
        /// "true"/"false" in any case. So "1" is true, "False" is false, and "yes" gives the
        /// default.
        /// </summary>
        private static bool ReadBoolValue(RegistryKey key, string name, bool defaultValue)
        {
            if (key == null || string.IsNullOrWhiteSpace(name))
            {
                return defaultValue;
            }

            try
            {
                // The default is passed as an int, so a missing value comes back through the int
                // branch.
                var value = key.GetValue(name, defaultValue ? 1 : 0);
                if (value == null)
                {
                    return defaultValue;
                }

                if (value is int)
                {
                    return (int)value != 0;
                }

                var text = Convert.ToString(value);
                if (string.IsNullOrWhiteSpace(text))
                {
                    return defaultValue;
                }

                int parsedInt;
                if (int.TryParse(text, out parsedInt))
                {
                    return parsedInt != 0;
                }

                bool parsedBool;
                if (bool.TryParse(text, out parsedBool))
                {
                    return parsedBool;
                }
            }
            catch
            {
            }

            return defaultValue;
        }
    }
}
