/*
 * Keeps the current Windows user's redaction settings as one binary value under HKCU. Saving
 * normalizes the settings, serializes them to a versioned text payload, encrypts that with DPAPI
 * in CurrentUser scope plus fixed entropy, and writes the bytes. Loading reverses those steps and
 * fails on any decryption, UTF-8 or payload error. The escaping, line-splitting, separator and
 * boolean helpers are also used by RedactEnvCodec, so changing them changes both text forms and
 * how already-saved data decodes.
 */
using System;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalraTor.OfficeAddins.Core
{
    public static class RedactRulesStorage
    {
        private const string RootKey = @"Software\CalraTor\Redact";
        private const string BlobValueName = "RulesEncV1";
        private const string StorageVersionToken = "version";
        private const string StorageAutoToken = "autoRedactEmail";
        private const string StorageRuleToken = "rule";
        private const int StorageVersion = 1;
        /// <summary>
        /// The same entropy bytes must be passed to Protect and Unprotect, so changing this text
        /// makes every previously saved blob fail to decrypt.
        /// </summary>
        private const string EntropyText = "CalraTorHWP.RedactRules.OptionalEntropy.V1";
        private static readonly byte[] EntropyBytes = Encoding.ASCII.GetBytes(EntropyText);
        /// <summary>
        /// No BOM, and throwOnInvalidBytes is true, so decrypted bytes that are not valid UTF-8
        /// raise an exception instead of turning into replacement characters.
        /// </summary>
        private static readonly UTF8Encoding StrictUtf8 = new UTF8Encoding(false, true);

        internal static string GetRegistryRoot()
        {
            return RootKey;
        }

        public static bool TryLoad(out RedactSettings outSettings, out string outErrorMessage)
        {
            outSettings = new RedactSettings();
            outErrorMessage = string.Empty;

            try
            {
                // CreateSubKey opens the key or creates it, so even a load creates the empty key
                // when it is missing.
                using (RegistryKey baseKey = Registry.CurrentUser.CreateSubKey(RootKey))
                {
                    if (baseKey == null)
                    {
                        outErrorMessage = "Could not open or create HKCU\\Software\\CalraTor\\Redact.";
                        return false;
                    }

                    byte[] encrypted = baseKey.GetValue(BlobValueName, null) as byte[];
                    // No stored value is not an error: the caller gets fresh default settings and
                    // success.
                    if (encrypted == null || encrypted.Length == 0)
                    {
                        return true;
                    }

                    string plainText;
                    // On a decrypt or parse failure outSettings stays the fresh default object,
                    // and the message comes from the helper.
                    if (!TryDecryptPayload(encrypted, out plainText, out outErrorMessage))
                    {
                        return false;
                    }

                    RedactSettings settings;
                    if (!TryDeserializeStoragePayload(plainText, out settings, out outErrorMessage))
                    {
                        return false;
                    }

                    outSettings = settings;
                    return true;
                }
            }
            catch (Exception ex)
            {
                outErrorMessage = "Could not read redaction rules registry value: " + ex.Message;
                return false;
            }
        }

        internal static bool TrySave(RedactSettings settings, out string outErrorMessage)
        {
            outErrorMessage = string.Empty;
            // Normalizing, serializing and encrypting happen before the registry is opened, so a
            // failure there leaves the stored value unchanged.
            RedactSettings normalized = NormalizeSettings(settings);
            string payload = SerializeStoragePayload(normalized);

            byte[] encrypted;
            if (!TryEncryptPayload(payload, out encrypted, out outErrorMessage))
            {
                return false;
            }

            try
            {
                using (RegistryKey baseKey = Registry.CurrentUser.CreateSubKey(RootKey))
                {
                    if (baseKey == null)
                    {
                        outErrorMessage = "Could not open or create HKCU\\Software\\CalraTor\\Redact.";
                        return false;
                    }

                    // The whole blob is replaced by one SetValue call; rules are not stored
                    // individually.
                    baseKey.SetValue(BlobValueName, encrypted, RegistryValueKind.Binary);
                    return true;
                }
            }
            catch (Exception ex)
            {
                outErrorMessage = "Could not write encrypted redaction rules: " + ex.Message;
                return false;
            }
        }

        public static bool TryReset(out string outErrorMessage)
        {
            outErrorMessage = string.Empty;

            try
            {
                using (RegistryKey baseKey = Registry.CurrentUser.CreateSubKey(RootKey))
                {
                    if (baseKey == null)
                    {
                        outErrorMessage = "Could not open or create HKCU\\Software\\CalraTor\\Redact.";
                        return false;
                    }

                    // Passing false means a missing value raises no error, so resetting twice
                    // succeeds. Only the value is removed; the key stays.
                    baseKey.DeleteValue(BlobValueName, false);
                    return true;
                }
            }
            catch (Exception ex)
            {
                outErrorMessage = "Could not reset encrypted redaction rules: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Returns a new object without null rules or rules with an empty match, and with null
        /// replacements turned into empty strings. A null argument gives default settings.
        /// </summary>
        private static RedactSettings NormalizeSettings(RedactSettings settings)
        {
            RedactSettings normalized = new RedactSettings();
            if (settings == null)
            {
                return normalized;
            }

            normalized.AutoRedactEmail = settings.AutoRedactEmail;
            foreach (RedactRule rule in settings.Rules)
            {
                if (rule == null)
                {
                    continue;
                }

                if (string.IsNullOrEmpty(rule.Match))
                {
                    continue;
                }

                normalized.Rules.Add(new RedactRule
                {
                    Match = rule.Match,
                    Replacement = rule.Replacement ?? string.Empty
                });
            }

            return normalized;
        }

        private static bool TryEncryptPayload(string plainText, out byte[] outEncrypted, out string outErrorMessage)
        {
            outEncrypted = null;
            outErrorMessage = string.Empty;

            try
            {
                byte[] plainBytes = Encoding.UTF8.GetBytes(plainText ?? string.Empty);
                // CurrentUser scope means the blob can be unprotected only under the same Windows
                // user.
                outEncrypted = ProtectedData.Protect(plainBytes, EntropyBytes, DataProtectionScope.CurrentUser);
                return true;
            }
            catch (Exception ex)
            {
                outErrorMessage = "Redaction payload encryption failed: " + ex.Message;
                return false;
            }
        }

        private static bool TryDecryptPayload(byte[] encrypted, out string outPlainText, out string outErrorMessage)
        {
            outPlainText = string.Empty;
            outErrorMessage = string.Empty;

            try
            {
                byte[] plainBytes = ProtectedData.Unprotect(encrypted, EntropyBytes, DataProtectionScope.CurrentUser);
                outPlainText = StrictUtf8.GetString(plainBytes ?? new byte[0]);
                return true;
            }
            catch (CryptographicException ex)
            {
                outErrorMessage = "Redaction rules could not be decrypted (" + ex.HResult + ").";
                return false;
            }
            catch (Exception ex)
            {
                outErrorMessage = "Redaction rules payload was decrypted but is not valid UTF-8: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// Produces for example "version=1\r\nautoRedactEmail=true\r\nrule=a\=b=x\r\n". The version
        /// and flag lines always come first, then one line per kept rule, with the escaped match
        /// and replacement joined by a bare '='.
        /// </summary>
        private static string SerializeStoragePayload(RedactSettings settings)
        {
            StringBuilder sb = new StringBuilder();
            sb.Append(StorageVersionToken).Append('=').Append(StorageVersion).Append("\r\n");
            sb.Append(StorageAutoToken).Append('=').Append(settings != null && settings.AutoRedactEmail ? "true" : "false").Append("\r\n");

            if (settings != null)
            {
                foreach (RedactRule rule in settings.Rules)
                {
                    if (rule == null || string.IsNullOrEmpty(rule.Match))
                    {
                        continue;
                    }

                    sb.Append(StorageRuleToken).Append('=');
                    sb.Append(EscapeEnvValue(rule.Match));
                    sb.Append('=');
                    sb.Append(EscapeEnvValue(rule.Replacement ?? string.Empty));
                    sb.Append("\r\n");
                }
            }

            return sb.ToString();
        }

        private static bool TryDeserializeStoragePayload(string payload, out RedactSettings outSettings, out string outErrorMessage)
        {
            RedactSettings settings = new RedactSettings();
            outSettings = settings;
            outErrorMessage = string.Empty;

            List<string> lines = SplitNormalizedLines(payload ?? string.Empty);
            bool versionSeen = false;
            for (int i = 0; i < lines.Count; i++)
            {
                string rawLine = lines[i] ?? string.Empty;
                string trimmed = rawLine.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#' || trimmed[0] == ';')
                {
                    continue;
                }

                // A plain IndexOf is enough because the key tokens contain no '='. It splits
                // rule=a\=b=x into key "rule" and value a\=b=x, and the rule value is split again
                // below with escapes honoured.
                int idx = rawLine.IndexOf('=');
                if (idx < 0)
                {
                    outErrorMessage = string.Format("Invalid redaction payload line {0}.", i + 1);
                    return false;
                }

                string key = rawLine.Substring(0, idx).Trim();
                string value = rawLine.Substring(idx + 1);
                // Keys are compared case-insensitively after trimming. A line whose key matches
                // none of the three tokens is skipped without error.
                if (string.Equals(key, StorageVersionToken, StringComparison.OrdinalIgnoreCase))
                {
                    int parsedVersion;
                    // Only version 1 is accepted; any other or non-numeric value fails the whole
                    // load.
                    if (!int.TryParse(value, out parsedVersion) || parsedVersion != StorageVersion)
                    {
                        outErrorMessage = string.Format("Unsupported redaction payload version: {0}.", value);
                        return false;
                    }

                    versionSeen = true;
                    continue;
                }

                if (string.Equals(key, StorageAutoToken, StringComparison.OrdinalIgnoreCase))
                {
                    bool parsedAuto;
                    if (!TryParseTruthyToken(value, out parsedAuto))
                    {
                        outErrorMessage = string.Format("Invalid autoRedactEmail value at line {0}.", i + 1);
                        return false;
                    }

                    settings.AutoRedactEmail = parsedAuto;
                    continue;
                }

                if (string.Equals(key, StorageRuleToken, StringComparison.OrdinalIgnoreCase))
                {
                    // For the value a\=b=x the first unescaped '=' is at index 4, giving the match
                    // a=b and the replacement x after unescaping.
                    int ruleSplit = FindFirstUnescapedEquals(value);
                    if (ruleSplit < 0)
                    {
                        outErrorMessage = string.Format("Invalid redaction rule payload at line {0}.", i + 1);
                        return false;
                    }

                    string matchEscaped = value.Substring(0, ruleSplit);
                    string replaceEscaped = value.Substring(ruleSplit + 1);
                    string match = UnescapeEnvValue(matchEscaped);
                    // A rule with an empty match is skipped rather than failing the load.
                    if (match.Length == 0)
                    {
                        continue;
                    }

                    settings.Rules.Add(new RedactRule
                    {
                        Match = match,
                        Replacement = UnescapeEnvValue(replaceEscaped)
                    });
                    continue;
                }
            }

            // The version line may appear anywhere, but a payload without one is rejected even
            // when its rules are valid.
            if (!versionSeen)
            {
                outErrorMessage = "Redaction payload version metadata is missing.";
                return false;
            }

            outSettings = settings;
            return true;
        }

        /// <summary>
        /// Trims the token, then accepts 1, true, yes and on as true and 0, false, no and off as
        /// false, case-insensitively. Anything else, including null or empty, returns false with
        /// outValue false.
        /// </summary>
        internal static bool TryParseTruthyToken(string raw, out bool outValue)
        {
            string token = (raw ?? string.Empty).Trim();
            if (string.Equals(token, "1", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "true", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "yes", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "on", StringComparison.OrdinalIgnoreCase))
            {
                outValue = true;
                return true;
            }

            if (string.Equals(token, "0", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "false", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "no", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(token, "off", StringComparison.OrdinalIgnoreCase))
            {
                outValue = false;
                return true;
            }

            outValue = false;
            return false;
        }

        /// <summary>
        /// Scans left to right, and a backslash makes the next character literal. In a\\=b the two
        /// backslashes form one escape, so the '=' at index 3 is returned. In a\=b no separator is
        /// found and -1 is returned.
        /// </summary>
        internal static int FindFirstUnescapedEquals(string line)
        {
            if (line == null)
            {
                return -1;
            }

            bool escaped = false;
            for (int i = 0; i < line.Length; i++)
            {
                char c = line[i];
                if (escaped)
                {
                    escaped = false;
                    continue;
                }

                if (c == '\\')
                {
                    escaped = true;
                    continue;
                }

                if (c == '=')
                {
                    return i;
                }
            }

            return -1;
        }

        /// <summary>
        /// Backslash itself is escaped so that unescaping is unambiguous. CR and LF become \r and
        /// \n so a value with line breaks stays on one line, and '=' becomes \= so it cannot be
        /// taken for a separator.
        /// </summary>
        internal static string EscapeEnvValue(string value)
        {
            string input = value ?? string.Empty;
            StringBuilder sb = new StringBuilder(input.Length + 8);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                switch (c)
                {
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '=':
                        sb.Append("\\=");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }

            return sb.ToString();
        }

        /// <summary>
        /// Reverses EscapeEnvValue: \n and \r become line breaks, and any other escaped character,
        /// including backslash and '=', is taken literally, so \x yields x. A trailing lone
        /// backslash is kept as it is.
        /// </summary>
        internal static string UnescapeEnvValue(string value)
        {
            string input = value ?? string.Empty;
            StringBuilder sb = new StringBuilder(input.Length);
            for (int i = 0; i < input.Length; i++)
            {
                char c = input[i];
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }

                if (i + 1 >= input.Length)
                {
                    sb.Append(c);
                    continue;
                }

                i++;
                char esc = input[i];
                switch (esc)
                {
                    case 'n':
                        sb.Append('\n');
                        break;
                    case 'r':
                        sb.Append('\r');
                        break;
                    default:
                        sb.Append(esc);
                        break;
                }
            }

            return sb.ToString();
        }

        internal static List<string> SplitNormalizedLines(string text)
        {
            // CRLF is replaced before lone CR, so one CRLF gives one break rather than two.
            string normalized = (text ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n');
            List<string> lines = new List<string>();
            int start = 0;

            // Using <= adds the text after the last break even when it is empty. So a\nb\n yields
            // "a", "b" and "", and empty input yields one empty line, which callers skip as blank.
            while (start <= normalized.Length)
            {
                int idx = normalized.IndexOf('\n', start);
                if (idx < 0)
                {
                    lines.Add(normalized.Substring(start));
                    break;
                }

                lines.Add(normalized.Substring(start, idx - start));
                start = idx + 1;
            }

            return lines;
        }
    }
}
