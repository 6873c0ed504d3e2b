using System;
using System.Collections.Generic;
using Microsoft.Win32;

namespace CalraTor.OfficeAddins.Tests.Support
{
    /// <summary>
    /// Keeps the values of one HKCU key (not its subkeys) and puts them back on Dispose, so a test that changes a per-user
    /// setting leaves the user's settings as it found them. A key that did not exist is removed again.
    /// </summary>
    public sealed class RegistrySnapshot : IDisposable
    {
        private readonly string _subKey;
        private readonly List<Tuple<string, object, RegistryValueKind>> _values;

        public RegistrySnapshot(string subKey)
        {
            _subKey = subKey;
            using (var key = Registry.CurrentUser.OpenSubKey(subKey, false))
            {
                if (key == null)
                {
                    return;
                }

                _values = new List<Tuple<string, object, RegistryValueKind>>();
                foreach (var name in key.GetValueNames())
                {
                    _values.Add(Tuple.Create(name, key.GetValue(name), key.GetValueKind(name)));
                }
            }
        }

        public void Dispose()
        {
            Registry.CurrentUser.DeleteSubKeyTree(_subKey, false);
            if (_values == null)
            {
                return;
            }

            using (var key = Registry.CurrentUser.CreateSubKey(_subKey))
            {
                foreach (var value in _values)
                {
                    key.SetValue(value.Item1, value.Item2, value.Item3);
                }
            }
        }
    }
}
