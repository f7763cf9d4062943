/*
 * Copies values under HKLM\SOFTWARE\PRIVEVEX, in the 32-bit registry view, into a
 * SettingsCollection keyed by path relative to that key. ExportSettings records the root name's
 * length, ExportSubKeys then walks the tree depth-first, and the collection is optionally saved.
 */
using Microsoft.Win32;
using Privevex.Utility;

namespace Privevex.Utility
{
  public class RegistryExporter
  {
    SettingsCollection _storage;
    /// <summary>
    /// Set by ExportSettings before the walk; ExportSubKeys cuts this many characters plus one from
    /// each full name.
    /// </summary>
    int _rootKeyLength;

    public RegistryExporter()
    {
      _storage = new SettingsCollection();
    }

    public RegistryExporter(string settingsFilePath, string mutexName)
    {
      _storage = new SettingsCollection(settingsFilePath, mutexName);
    }

    void ExportSubKeys(RegistryKey key)
    {
      foreach (string valueName in key.GetValueNames())
      {
        string fullName = key.Name + @"\" + valueName;
        // Strips the root name and its backslash: value Path under
        // HKEY_LOCAL_MACHINE\SOFTWARE\PRIVEVEX\App becomes "App\Path".
        string keyName = fullName.Remove(0, _rootKeyLength + 1);

        // Only the root key's unnamed default value gives an empty name, and it is skipped.
        if (string.IsNullOrEmpty(keyName))
        {
          continue;
        }

        _storage[keyName] = key.GetValue(valueName);
      }

      foreach (var subKeyName in key.GetSubKeyNames())
      {
        using (var subKey = key.OpenSubKey(subKeyName, false))
        {
          ExportSubKeys(subKey);
        }
      }
    }

    public SettingsCollection ExportSettings(bool Save)
    {
      using (RegistryKey localMachine32Key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
      {
        using (RegistryKey companyKey = localMachine32Key.OpenSubKey(@"SOFTWARE\PRIVEVEX",false))
        {
          // A missing key exports nothing, and the collection keeps what its constructor loaded.
          if (companyKey != null)
          {
            _rootKeyLength = companyKey.Name.Length;
            ExportSubKeys(companyKey);
          }
        }
      }
      if (Save) _storage.Save(false);
      return _storage;
    }
  }
}
