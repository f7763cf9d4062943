/*
 * Tests for SettingsCollection. Each test instance gets its own temporary folder, file path and
 * mutex name. Open builds another collection over the same file, so a later Open acts as a
 * separate reader or writer of it. The tests cover lookup, hidden values, merged saves, save and
 * load failures, removal, enumeration and the query helpers.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Xunit;

namespace Privevex.Utility.Tests
{
  /// <summary>
  /// The jobs of SettingsCollection, each in a temporary folder of its own.
  /// </summary>
  public sealed class SettingsCollectionTests : IDisposable
  {
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "Privevex.Utility.Tests." + Guid.NewGuid());
    private readonly string _mutexName = "PRIVEVEX_Tests_" + Guid.NewGuid();
    private readonly string _path;

    /// <summary>
    /// A type without the Serializable attribute.
    /// </summary>
    private sealed class NotSerializable
    {
    }

    public SettingsCollectionTests()
    {
      Directory.CreateDirectory(_folder);
      _path = Path.Combine(_folder, "Settings.xml");
    }

    public void Dispose()
    {
      Directory.Delete(_folder, true);
    }

    private SettingsCollection Open()
    {
      return new SettingsCollection(_path, _mutexName);
    }

    [Fact]
    public void ValuesByKey()
    {
      var settings = Open();
      settings["A"] = "1";

      Assert.Equal("1", settings["A"]);
      Assert.Throws<ArgumentNullException>(() => settings[""]);
      var error = Assert.Throws<KeyNotFoundException>(() => settings["Missing"]);
      Assert.Contains("Missing", error.Message);
    }

    [Fact]
    public void HiddenValues()
    {
      var settings = Open();
      settings["Secret", true] = "password";

      Assert.Equal("password", settings["Secret"]);
      // The enumeration holds a hidden value as byte[], while the indexer returns the plain
      // string.
      Assert.IsType<byte[]>(settings.Single(pair => pair.Key == "Secret").Value);
      // A type without the Serializable attribute cannot be hidden and is refused with
      // ArgumentException.
      Assert.Throws<ArgumentException>(() => settings["Other", true] = new NotSerializable());
      settings.Save(false);
      Assert.Equal("password", Open()["Secret"]);
    }

    [Fact]
    public void SaveAndLoadMergesWithOtherWriters()
    {
      var first = Open();
      first["A"] = 1;
      first["B"] = 2;
      first.Save(false);
      Assert.True(first.SaveFileExists());

      // mine loads A=1 and B=2. Then other writes A=5 and adds D=4. mine saves after it, removing
      // B and adding C=3.
      var mine = Open();
      Assert.Equal(2, mine["B"]);
      var other = Open();
      other["A"] = 5;
      other["D"] = 4;
      other.Save(false);
      mine.Remove("B");
      mine["C"] = 3;
      mine.Save(false);

      // The file ends with A=5, C=3, D=4 and no B. The A=1 that mine only loaded does not
      // overwrite other's change.
      var merged = Open();
      Assert.Equal(5, merged["A"]);
      Assert.Equal(3, merged["C"]);
      Assert.Equal(4, merged["D"]);
      Assert.False(merged.KeyExists("B"));
    }

    [Fact]
    public void FailedSaveKeepsItsChangesForTheNextSave()
    {
      var settings = Open();
      settings["A"] = "1";
      // A folder where the file belongs makes the move of the temp file fail.
      Directory.CreateDirectory(_path);
      // The save fails without throwing and writes no file, but the change to A is kept and
      // written by the next Save.
      settings.Save(false);
      Assert.False(settings.SaveFileExists());

      Directory.Delete(_path);
      settings.Save(false);
      Assert.True(settings.SaveFileExists());
      Assert.Equal("1", Open()["A"]);
    }

    [Fact]
    public void LoadRecoversTempFileAndMovesDamagedFilesAside()
    {
      var settings = Open();
      settings["A"] = "1";
      settings.Save(false);
      // When only Settings.xml.tmp is left, Open reads the value from it and restores
      // Settings.xml.
      File.Move(_path, _path + ".tmp");

      Assert.Equal("1", Open()["A"]);
      Assert.True(File.Exists(_path));

      File.WriteAllText(_path, "damaged");
      // Each unreadable file throws XmlException from the constructor and is moved into Cleaned
      // with a numbered suffix, first .1 and then .2.
      Assert.Throws<XmlException>(() => Open());
      File.WriteAllText(_path, "damaged");
      Assert.Throws<XmlException>(() => Open());
      Assert.True(File.Exists(Path.Combine(_folder, "Cleaned", "Settings.xml.1")));
      Assert.True(File.Exists(Path.Combine(_folder, "Cleaned", "Settings.xml.2")));
      Assert.False(File.Exists(_path));
    }

    [Fact]
    public void RemovedKeysStayOutAfterSave()
    {
      var settings = Open();
      settings[@"Keep\One"] = 1;
      settings[@"Drop\One"] = 1;
      settings[@"Drop\Two"] = 1;
      settings["Other"] = 1;
      settings["Single"] = 1;
      settings.Save(false);

      Assert.True(settings.Remove("Single"));
      Assert.True(settings.RemoveAll("Drop", true));
      Assert.True(settings.RemoveAll("Keep", false));
      settings.Save(false);

      // Of the five saved keys, only Keep\One is left after the removals and the second save;
      // Other is gone too.
      Assert.Equal(new[] { @"Keep\One" }, Open().Select(pair => pair.Key));
    }

    [Fact]
    public void EnumerateKeysSelectsAllOrASubKey()
    {
      var settings = Open();
      settings[@"App\Path"] = "p";
      settings["C"] = "c";

      Assert.Equal(new[] { @"App\Path", "C" }, settings.EnumerateKeys().Keys);
      Assert.Equal(new[] { @"App\Path" }, settings.EnumerateKeys("App").Keys);
    }

    [Fact]
    public void KeysIgnoreCaseAfterReload()
    {
      var settings = Open();
      settings[@"App\Path"] = "p";
      settings.Save(false);

      // App\Path is found as app\path in a collection loaded from the file.
      Assert.Equal("p", Open()[@"app\path"]);
    }

    [Fact]
    public void RelativePathSavesNextToTheFile()
    {
      string current = Environment.CurrentDirectory;
      Environment.CurrentDirectory = _folder;
      try
      {
        // Both paths resolve against the current directory, which is set to the test folder, and
        // the missing Sub folder does not stop the save.
        foreach (string path in new[] { Path.Combine("Sub", "Settings.xml"), "Settings.xml" })
        {
          var settings = new SettingsCollection(path, _mutexName);
          settings["A"] = "1";
          settings.Save(false);

          Assert.Equal("1", new SettingsCollection(path, _mutexName)["A"]);
        }
      }
      finally
      {
        Environment.CurrentDirectory = current;
      }
    }

    [Fact]
    public void Queries()
    {
      var settings = Open();
      settings[@"App\Path"] = "p";
      settings[@"App\Sub\N"] = 5;
      settings["Color"] = "Red";
      settings["Nothing"] = null;

      // With true, only names that have keys beneath them come back, here App. With false, each
      // first-level name under the prefix is listed once.
      Assert.Equal(new[] { "App" }, settings.UniqueSubKeyList("", true));
      Assert.Equal(new[] { "App", "Color", "Nothing" }, settings.UniqueSubKeyList("", false));
      Assert.Equal(new[] { @"App\Sub" }, settings.UniqueSubKeyList("App", true));
      Assert.Equal(new[] { @"App\Path", @"App\Sub" }, settings.UniqueSubKeyList("App", false));

      Assert.True(settings.KeyExists(@"App\Path"));
      Assert.False(settings.KeyExists("Missing"));

      // The comparison is case-sensitive unless false is passed, and it also compares type: the
      // int 5 does not match 5L.
      Assert.False(settings.KeyValueExists("Color", "red"));
      Assert.True(settings.KeyValueExists("Color", "red", false));
      Assert.True(settings.KeyValueExists(@"App\Sub\N", 5));
      Assert.False(settings.KeyValueExists(@"App\Sub\N", 5L));
      // A key stored as null matches a null value, while a key holding a string does not.
      Assert.True(settings.KeyValueExists<object>("Nothing", null));
      Assert.False(settings.KeyValueExists<object>("Color", null));
    }
  }
}
