using Microsoft.Win32;

namespace CalraTor.OfficeAddins.Core
{
    /// <summary>
    /// The user's prompt suffix, added to every translation request, kept per Windows user under
    /// HKCU.
    /// </summary>
    public static class PromptStorage
    {
        private const string RootKey = @"Software\CalraTor\Prompt";
        private const string PromptValueName = "Prompt";

        /// <summary>
        /// An absent or unreadable prompt is empty, which the prompt builders leave out.
        /// </summary>
        public static string GetPrompt()
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RootKey, false))
                {
                    return key == null ? string.Empty : (key.GetValue(PromptValueName, null) as string ?? string.Empty);
                }
            }
            catch
            {
                return string.Empty;
            }
        }

        internal static void SetPrompt(string prompt)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RootKey))
            {
                key.SetValue(PromptValueName, prompt ?? string.Empty, RegistryValueKind.String);
            }
        }
    }
}
