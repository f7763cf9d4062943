/*
 * One test fills HKLM\SOFTWARE\PRIVEVEX in a Mono registry kept under a temporary folder and
 * exports it with RegistryExporter. It then checks both the returned SettingsCollection and a
 * fresh one loaded from the written file.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace Privevex.Utility.Tests
{
  /// <summary>
  /// Export of HKLM\SOFTWARE\PRIVEVEX from Mono's registry, kept in a temporary folder.
  /// </summary>
  public sealed class RegistryExporterTests : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "Privevex.Utility.Tests." + Guid.NewGuid());

    public void Dispose()
    {
      // Recursive delete removes both the registry store and the exported settings file.
      Directory.Delete(_folder, true);
    }

    [Fact]
    public void ExportSettingsCopiesTheCompanyKey()
    {
      // Mono reads MONO_REGISTRY_PATH once, at the first registry call of the process.
      Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(_folder, "registry"));
      using (RegistryKey company = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\PRIVEVEX"))
      {
        company.SetValue("Version", "1.0");
        using (RegistryKey app = company.CreateSubKey(@"App\Sub"))
        {
          app.SetValue("Count", 7);
          app.SetValue("Names", new[] { "a", "b" });
        }
      }
      string path = Path.Combine(_folder, "Settings.xml");

      SettingsCollection exported = new RegistryExporter(path, "PRIVEVEX_Tests_" + Guid.NewGuid()).ExportSettings(true);

      Assert.Equal("1.0", exported["Version"]);
      // A value under App\Sub is found under its subkey path joined to its name with a backslash,
      // and 7 comes back as an int.
      Assert.Equal(7, exported[@"app\sub\Count"]);
      // A second collection with its own mutex name reads only what was written to disk, string
      // arrays included.
      var reloaded = new SettingsCollection(path, "PRIVEVEX_Tests_" + Guid.NewGuid());
      Assert.Equal(7, reloaded[@"app\sub\Count"]);
      Assert.Equal(new[] { "a", "b" }, reloaded[@"app\sub\Names"]);
    }
  }
}
