using System;
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// The translation settings of one Windows user, kept as values of one HKCU key. A missing or
    /// unreadable value reads as its default, so the add-ins always get a usable setting.
    /// </summary>
    public static class OpenAISettingsStorage
    {
        private const string RootKey = @"Software\CalraTor\OpenAI";
        private const string ServiceAddressName = "ServiceAddress";
        private const string SessionTokenName = "SessionTokenEnc";
        private const string ModelName = "Model";
        private const string TargetLanguageName = "TargetLanguage";
        private const string BatchSizeName = "BatchSize";
        private const string TraceEnabledName = "Translate2SelectionTraceEnabled";
        private const string TracePopupEnabledName = "Translate2SelectionTracePopupEnabled";
        private const string TraceMaxHistoryCharsName = "Translate2SelectionTraceMaxHistoryChars";

        /// <summary>
        /// The display names the add-ins read back: Excel compares with "English" and Word folds
        /// both names to ko/en, so only these two are offered.
        /// </summary>
        internal static readonly string[] TargetLanguages = { "Korean", "English" };
        internal const string DefaultTargetLanguage = "Korean";
        internal const int DefaultBatchSize = 25;
        internal const int DefaultTraceMaxHistoryChars = 400000;

        /// <summary>
        /// Empty until the user enters one: no service address is built in.
        /// </summary>
        public static string GetServiceAddress()
        {
            return ReadString(ServiceAddressName, string.Empty);
        }

        public static void SetServiceAddress(string address)
        {
            WriteString(ServiceAddressName, address);
        }

        /// <summary>
        /// The token is kept DPAPI-protected for the current user, like the redaction rules. A
        /// value that no longer decrypts reads as no token, so the user simply signs in again.
        /// </summary>
        public static string GetSessionToken()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RootKey, false))
                {
                    byte[] encrypted = key == null ? null : key.GetValue(SessionTokenName, null) as byte[];
                    if (encrypted == null || encrypted.Length == 0)
                    {
                        return string.Empty;
                    }

                    return Encoding.UTF8.GetString(ProtectedData.Unprotect(encrypted, null, DataProtectionScope.CurrentUser));
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// A null or empty token clears the stored one (sign-out).
        /// </summary>
        public static void SetSessionToken(string token)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RootKey))
            {
                if (string.IsNullOrEmpty(token))
                {
                    key.DeleteValue(SessionTokenName, false);
                    return;
                }

                byte[] encrypted = ProtectedData.Protect(Encoding.UTF8.GetBytes(token), null, DataProtectionScope.CurrentUser);
                key.SetValue(SessionTokenName, encrypted, RegistryValueKind.Binary);
            }
        }

        /// <summary>
        /// Empty means the service's own default model.
        /// </summary>
        public static string GetModel()
        {
            return ReadString(ModelName, string.Empty);
        }

        public static void SetModel(string model)
        {
            WriteString(ModelName, model);
        }

        public static string GetTargetLanguage()
        {
            string value = ReadString(TargetLanguageName, string.Empty).Trim();
            return value.Length == 0 ? DefaultTargetLanguage : value;
        }

        public static void SetTargetLanguage(string targetLanguage)
        {
            WriteString(TargetLanguageName, targetLanguage);
        }

        /// <summary>
        /// The stored number is returned as it is; callers treat values below 1 as 25.
        /// </summary>
        public static int GetBatchSize()
        {
            return ReadInt(BatchSizeName, DefaultBatchSize);
        }

        public static void SetBatchSize(int batchSize)
        {
            WriteInt(BatchSizeName, batchSize);
        }

        public static bool GetTranslate2SelectionTraceEnabled()
        {
            return ReadInt(TraceEnabledName, 0) != 0;
        }

        public static void SetTranslate2SelectionTraceEnabled(bool enabled)
        {
            WriteInt(TraceEnabledName, enabled ? 1 : 0);
        }

        public static bool GetTranslate2SelectionTracePopupEnabled()
        {
            return ReadInt(TracePopupEnabledName, 0) != 0;
        }

        public static void SetTranslate2SelectionTracePopupEnabled(bool enabled)
        {
            WriteInt(TracePopupEnabledName, enabled ? 1 : 0);
        }

        /// <summary>
        /// Always above 0: the trace writers keep the last N characters of their history, and 0 or
        /// less would cut it to nothing or throw.
        /// </summary>
        public static int GetTranslate2SelectionTraceMaxHistoryChars()
        {
            int value = ReadInt(TraceMaxHistoryCharsName, DefaultTraceMaxHistoryChars);
            return value > 0 ? value : DefaultTraceMaxHistoryChars;
        }

        public static void SetTranslate2SelectionTraceMaxHistoryChars(int maxChars)
        {
            WriteInt(TraceMaxHistoryCharsName, maxChars);
        }

        private static string ReadString(string name, string defaultValue)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RootKey, false))
                {
                    object value = key == null ? null : key.GetValue(name, null);
                    return value == null ? defaultValue : Convert.ToString(value, CultureInfo.InvariantCulture);
                }
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// Reads a DWORD, or a string holding a number when the value was entered by hand.
        /// </summary>
        private static int ReadInt(string name, int defaultValue)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RootKey, false))
                {
                    object value = key == null ? null : key.GetValue(name, null);
                    if (value is int number)
                    {
                        return number;
                    }

                    int parsed;
                    return value != null && int.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out parsed)
                        ? parsed
                        : defaultValue;
                }
            }
            catch
            {
                return defaultValue;
            }
        }

        /// <summary>
        /// A null or empty value deletes the setting, so it reads as its default again.
        /// </summary>
        private static void WriteString(string name, string value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RootKey))
            {
                if (string.IsNullOrEmpty(value))
                {
                    key.DeleteValue(name, false);
                    return;
                }

                key.SetValue(name, value, RegistryValueKind.String);
            }
        }

        private static void WriteInt(string name, int value)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RootKey))
            {
                key.SetValue(name, value, RegistryValueKind.DWord);
            }
        }
    }
}
