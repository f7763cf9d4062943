using System;
using System.Collections.Generic;
using Privevex.Utility;

namespace Privevex.Utility.Example
{
  /// <summary>
  /// Exports HKLM\SOFTWARE\PRIVEVEX into a settings file, stores the key=value pairs given, saves
  /// it and prints every key with its value.
  /// </summary>
  public static class Program
  {
    public static int Main(string[] args)
    {
      if (args.Length == 0)
      {
        Console.Error.WriteLine("usage: Example <settings file> [key=value]...");
        return 2;
      }

      SettingsCollection settings = new RegistryExporter(args[0], @"Global\PRIVEVEX_Example_GlobalLock").ExportSettings(false);
      for (int ii = 1; ii < args.Length; ii++)
      {
        int equals = args[ii].IndexOf('=');
        if (equals <= 0)
        {
          Console.Error.WriteLine("not a key=value pair: {0}", args[ii]);
          return 2;
        }
        settings[args[ii].Substring(0, equals)] = args[ii].Substring(equals + 1);
      }
      settings.Save(false);

      foreach (KeyValuePair<string, object> pair in settings)
      {
        Console.WriteLine("{0}={1}", pair.Key, pair.Value);
      }
      return 0;
    }
  }
}
