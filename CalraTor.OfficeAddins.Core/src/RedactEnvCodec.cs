/*
 * Converts redaction settings to and from a plain KEY=VALUE text, with one CRLF-terminated line
 * per entry. The AUTO_REDACT_EMAIL line carries the flag, and every other line is a rule: the
 * escaped match text is the key and the escaped replacement is the value. Escaping, line
 * splitting, separator lookup and boolean parsing come from RedactRulesStorage, so this form and
 * the stored payload follow the same escape rules.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace CalraTor.OfficeAddins.Core
{
    internal static class RedactEnvCodec
    {
        private const string AutoToken = "AUTO_REDACT_EMAIL";
        private const string ReservedVersionToken = "PBHWP_REDACT_VERSION";

        internal static string ExportEnv(RedactSettings settings)
        {
            StringBuilder sb = new StringBuilder();
            // The flag line is written first in every case, as false when settings is null, so
            // even an empty export imports back without error.
            sb.Append(AutoToken).Append('=').Append(settings != null && settings.AutoRedactEmail ? "true" : "false").Append("\r\n");

            if (settings != null)
            {
                foreach (RedactRule rule in settings.Rules)
                {
                    if (rule == null || string.IsNullOrEmpty(rule.Match))
                    {
                        continue;
                    }

                    // Escaping turns '=', backslash, CR and LF into backslash sequences. A match
                    // of a=b is written as a\=b, so on import the separator is the first unescaped
                    // '=' after it.
                    sb.Append(RedactRulesStorage.EscapeEnvValue(rule.Match));
                    sb.Append('=');
                    sb.Append(RedactRulesStorage.EscapeEnvValue(rule.Replacement ?? string.Empty));
                    sb.Append("\r\n");
                }
            }

            return sb.ToString();
        }

        internal static bool TryImportEnv(string text, out RedactSettings outSettings, out string outErrorMessage)
        {
            RedactSettings imported = new RedactSettings();
            outErrorMessage = string.Empty;
            // outSettings is assigned before parsing, so on a false return it holds whatever was
            // parsed before the failing line; only the return value says whether it is usable.
            outSettings = imported;

            List<string> lines = RedactRulesStorage.SplitNormalizedLines(text ?? string.Empty);
            bool autoSeen = false;

            for (int i = 0; i < lines.Count; i++)
            {
                string rawLine = lines[i] ?? string.Empty;
                string trimmed = rawLine.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';')
                {
                    continue;
                }

                // The separator is searched in the untrimmed line, and the rule keeps the
                // untrimmed key. Only keyTrimmed is compared with the reserved tokens, so " x" and
                // "x" become different matches.
                int sep = RedactRulesStorage.FindFirstUnescapedEquals(rawLine);
                if (sep < 0)
                {
                    outErrorMessage = string.Format("Import parse error at line {0}: missing '='.", i + 1);
                    return false;
                }

                string keyEscaped = rawLine.Substring(0, sep);
                string valueEscaped = rawLine.Substring(sep + 1);
                string key = RedactRulesStorage.UnescapeEnvValue(keyEscaped);
                string value = RedactRulesStorage.UnescapeEnvValue(valueEscaped);
                string keyTrimmed = key.Trim();

                if (string.Equals(keyTrimmed, AutoToken, StringComparison.OrdinalIgnoreCase))
                {
                    bool parsedAuto;
                    if (!RedactRulesStorage.TryParseTruthyToken(value, out parsedAuto))
                    {
                        outErrorMessage = string.Format("Import parse error at line {0}: invalid AUTO_REDACT_EMAIL value.", i + 1);
                        return false;
                    }

                    imported.AutoRedactEmail = parsedAuto;
                    autoSeen = true;
                    continue;
                }

                if (string.Equals(keyTrimmed, ReservedVersionToken, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                // This is tested after unescaping, so a key made only of spaces passes and becomes
                // a rule.
                if (key.Length == 0)
                {
                    outErrorMessage = string.Format("Import parse error at line {0}: empty match text.", i + 1);
                    return false;
                }

                imported.Rules.Add(new RedactRule
                {
                    Match = key,
                    Replacement = value
                });
            }

            // A text without a flag line imports with auto redaction off.
            if (!autoSeen)
            {
                imported.AutoRedactEmail = false;
            }

            outSettings = imported;
            return true;
        }
    }
}
