using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;
using log4net;
using System.Threading;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Runtime.InteropServices;
using System.Linq;
using System.Xml.Serialization;

namespace Privevex.Utility
{
  /// <summary>
  /// Class for storing key/value pair data
  /// </summary>
  public sealed class SettingsCollection : IEnumerable<KeyValuePair<string, object>>
  {
    private static readonly ILog log = LogManager.GetLogger(typeof(SettingsCollection));
    private readonly object _objectLock = new object();
    private readonly string _settingsPath;
    private const string DefaultFileName = "Settings.xml";
    private readonly string _settingsFileName = DefaultFileName;
    private readonly string _settingsFilePath;
    /// <summary>
    /// The Global\ prefix makes the name visible in every session, so all sessions share one lock.
    /// </summary>
    private readonly string _mutexName = @"Global\PRIVEVEX_NOAH_ApplicationStorage_GlobalLock";
    private readonly Dictionary<string, DataItem> _internalDataItemDictionary = new Dictionary<string, DataItem>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keys set or removed since the last save; Save uses them to decide what overrides the file.
    /// </summary>
    private readonly Dictionary<string, DataItem> _modifiedDataItemDictionary = new Dictionary<string, DataItem>(StringComparer.OrdinalIgnoreCase);

    [DllImport("kernel32", SetLastError = true)]
    static extern bool FlushFileBuffers(IntPtr handle);

    private static void DefaultPaths(out string settingsPath, out string settingsFilePath)
    {
      // CommonApplicationData is shared by all users of the machine.
      settingsPath = System.IO.Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData), @"PRIVEVEX\NOAH");
      settingsFilePath = System.IO.Path.Combine(settingsPath, DefaultFileName);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public SettingsCollection()
    {
      DefaultPaths(out _settingsPath, out _settingsFilePath);

      // A damaged file makes construction throw, after the file has been moved aside.
      LoadData(ref _internalDataItemDictionary);
    }

    /// <summary>
    /// Constructor
    /// </summary>
    public SettingsCollection(string settingsFilePath, string mutexName)
    {
      _mutexName = mutexName;
      _settingsPath = System.IO.Path.GetDirectoryName(settingsFilePath);
      _settingsFileName = System.IO.Path.GetFileName(settingsFilePath);
      _settingsFilePath = settingsFilePath;

      LoadData(ref _internalDataItemDictionary);
    }

    /// <summary>
    /// Indexer for setting/getting of data values.
    /// </summary>
    /// <param name="keyName">
    /// The key name of the data.
    /// </param>
    public object this[string keyName]
    {
      get
      {
        if (string.IsNullOrEmpty(keyName))
        {
          throw new ArgumentNullException("keyName", "this.[keyName] value is invalid!");
        }

        lock (_objectLock)
        {
          try
          {
            DataItem item = _internalDataItemDictionary[keyName];
            if(item.Hidden)
              return Obfuscator.GetHiddenObject((byte[])item.Data);
            return item.Data;
          }
          catch (KeyNotFoundException e)
          {
            // Rethrown with the key name in the message; the original stays as InnerException.
            throw new KeyNotFoundException(
              string.Format(
                "*** KeyName = '{0}' wasn't found in settings collection. ***", keyName),
              e);
          }
        }
      }

      set
      {
        if (string.IsNullOrEmpty(keyName))
          throw new ArgumentNullException("keyName", "this.[keyName] value is invalid!");
        
        lock (_objectLock)
        {
          // The same DataItem goes into both dictionaries, so a later Remove marks this item as
          // removed. Setting the key again replaces it with a new item.
          var item = new DataItem(value,false);
          _internalDataItemDictionary[keyName] = item;
          // The entry in the change list is what makes Save write the key; a key only in the
          // internal dictionary and not in the file is dropped on save.
          _modifiedDataItemDictionary[keyName] = item;
        }
      }
    }

    /// <summary>
    /// Indexer for setting/getting of data values.
    /// </summary>
    /// <param name="keyName">
    /// The key name of the data.
    /// </param>
    public object this[string keyName, bool hidden]
    {
      set
      {
        if (string.IsNullOrEmpty(keyName))
          throw new ArgumentNullException("keyName", "this.[keyName] value is invalid!");

        // Only this setter checks serializability, and null skips the check.
        if(value!=null)
        {
          if(!value.GetType().IsSerializable)
            throw new ArgumentException(
            string.Format(CultureInfo.InvariantCulture, "Type is invalid - The type '{0}' must be serializable!", value.GetType()), keyName);
        }

        lock (_objectLock)
        {
          var item = hidden?new DataItem(Obfuscator.GetHiddenData(value), true):new DataItem(value, false);
          _internalDataItemDictionary[keyName] = item;
          _modifiedDataItemDictionary[keyName] = item;
        }
      }
    }

    private void LoadData(ref Dictionary<string, DataItem> dataItemDictionary)
    {
      // Save calls this while already holding _objectLock; Monitor locks re-enter on the same
      // thread.
      lock (_objectLock)
      {
        using (new GlobalLock(_mutexName))
        {
          try
          {
            // ***********************************************************************
            // Check for saved settings file and rename it to the 
            // real file name if we find it exists
            // ***********************************************************************
            if (!System.IO.File.Exists(_settingsFilePath))
            {
              // No real file but a temp file means a save stopped after deleting the old file. The
              // temp file was flushed before that delete, so it is promoted.
              string sTmpFile = GetTempSaveFile();
              // With neither file present the dictionary is left as it was, which for a new
              // instance is empty.
              if (System.IO.File.Exists(sTmpFile))
              {
                bool bMoved = MoveFile(sTmpFile, _settingsFilePath);
                if (log.IsWarnEnabled) log.WarnFormat("SettingsCollection.LoadData - MoveFile({0}, {1}) = '{2}'", sTmpFile, _settingsFilePath, bMoved);
              }
              else return;
            }
            // ************************************************************************

            // ***********************************************************************
            // Reading the saved data unless the file fails to read
            // ***********************************************************************
            var new_dictionary = new SerializableDictionary<string, DataItem>();

            using (var fid = new FileStream(_settingsFilePath, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
              using (var reader = XmlReader.Create(fid, GetXmlReaderSettings()))
              {
                new_dictionary.ReadXml(reader);
                // The caller's dictionary is replaced only after the whole file parsed, so a read
                // error leaves it unchanged.
                dataItemDictionary = new Dictionary<string, DataItem>(new_dictionary, StringComparer.OrdinalIgnoreCase);
              }
            }
            // ***********************************************************************
          }
          catch (System.Xml.XmlException ex)
          {
            // The damaged file is moved into the Cleaned folder before rethrowing, so the next
            // load starts without it instead of failing again.
            HandleLoadDataException(ex);
            throw;
          }
          catch (System.InvalidOperationException ex)
          {
            HandleLoadDataException(ex);
            throw;
          }
        } // using (new GlobalLock(_mutexName))      
      }
    }

    private void HandleLoadDataException(Exception ex)
    {
      // Errors here are logged and swallowed so LoadData can still rethrow the original parse
      // error.
      try
      {
        log.Error("SettingsCollection.LoadData", ex);
        // *** Rename the errant file so that this code will not get executed again ***
        int Cnt = 1;
        // Picks the first free name: with Settings.xml.1 and Settings.xml.2 already in Cleaned,
        // the file becomes Settings.xml.3.
        string newName = _settingsFileName + "." + Cnt.ToString();
        string bad_settings_path = System.IO.Path.Combine(_settingsPath, "Cleaned");
        Directory.CreateDirectory(bad_settings_path);
        string full_newName = System.IO.Path.Combine(bad_settings_path, newName);
        while (System.IO.File.Exists(full_newName))
        {
          Cnt++;
          newName = _settingsFileName + "." + Cnt.ToString();
          full_newName = System.IO.Path.Combine(bad_settings_path, newName);
        }
        MoveFile(_settingsFilePath, full_newName);
      }
      catch (Exception ex_err)
      {
        log.Error("SettingsCollection.File.Move",ex_err);
      }
    }

    private string GetTempSaveFile()
    {
      // The settings file's folder with its file name plus ".tmp", so the temp file lies next to
      // the real file for an absolute and a relative path alike.
      return System.IO.Path.Combine(_settingsPath, _settingsFileName + ".tmp");
    }

    private bool MoveToTempErrorFile(string path)
    {
      bool bVal = false;
      string TmpName = "";
      // Tries path.err0 up to path.err9999 and stops at the first free name whose move succeeds.
      for (int ii = 0; ii < 10000; ii++)
      {
        TmpName = path + ".err" + ii.ToString();
        if (!System.IO.File.Exists(TmpName)) 
        {
          try
          {
            bVal = MoveFile(path, TmpName);
          }
          catch (Exception exc)
          {
            log.Error("SettingsCollection.MoveToTempErrorFile", exc);
          }
          if (bVal) break;
        }
      }
      if (!bVal) log.WarnFormat("SettingsCollection.MoveToTempErrorFile: Failed to move {0} to {1}", _settingsFilePath, TmpName);
      return bVal;
    }

    private bool MoveFile(string sourceFileName, string destFileName)
    {
      bool bVal = false;

      // Up to 10 attempts 100 ms apart, about one second in all, so a short-lived lock on either
      // file does not fail the move.
      for (int ii = 0; ii < 10; ii++)
      {
        try
        {
          System.IO.File.Move(sourceFileName, destFileName);
        }
        catch (Exception exc)
        {
          log.WarnFormat("SettingsCollection.MoveFile: Exception caught: {0}", exc.Message);
        }
        // Success means the destination exists afterwards, not that Move returned normally, so
        // callers make sure the destination is absent first.
        if (System.IO.File.Exists(destFileName))
        {
          bVal = true;
          break;
        }
        System.Threading.Thread.Sleep(100);
      }

      if (!bVal) log.WarnFormat("SettingsCollection.MoveFile: Failed to move '{0}' to '{1}'", sourceFileName, destFileName);
      return bVal;
    }

    private bool DeleteFile(string path)
    {
      bool bVal = false;

      for (int ii = 0; ii < 10; ii++)
      {
        if (System.IO.File.Exists(path))
        {
          try
          {
            System.IO.File.Delete(path);
          }
          catch (Exception exc)
          {
            log.WarnFormat("SettingsCollection.DeleteFile: Exception caught: {0}", exc.Message);
          }
        }
        // A file that is already gone counts as deleted.
        if (!System.IO.File.Exists(path))
        {
          bVal = true;
          break;
        }
        System.Threading.Thread.Sleep(100);
      }
    
      if (!bVal)
      {
        log.WarnFormat("SettingsCollection.DeleteFile: Failed to delete {0}", _settingsFilePath);
      }
      return bVal;
   }

    public static void SetFileAccessSysAdm(string path)
    {
      string[] adminSids = new string[] {
        "S-1-5-18",          //Local System - NT AUTHORITY\SYSTEM
        "S-1-5-32-544"       //Administrators - BUILTIN\Administrators
      };

      System.Security.AccessControl.FileSecurity fileSecurity = System.IO.File.GetAccessControl(path);
      // Turns off inheritance and drops inherited rules. Then SYSTEM and Administrators get full
      // control and Everyone gets read.
      fileSecurity.SetAccessRuleProtection(true, false);
      foreach (string sidString in adminSids)
        fileSecurity.SetAccessRule(
          new FileSystemAccessRule(
            new SecurityIdentifier(sidString),
            System.Security.AccessControl.FileSystemRights.FullControl,
            System.Security.AccessControl.AccessControlType.Allow)
        );
      fileSecurity.SetAccessRule(
        new FileSystemAccessRule(
          new SecurityIdentifier("S-1-1-0"), // S-1-1-0 Everyone,
          System.Security.AccessControl.FileSystemRights.Read,
          System.Security.AccessControl.AccessControlType.Allow));
      System.IO.File.SetAccessControl(path, fileSecurity);
    }

    private bool SaveData(ref Dictionary<string, DataItem> dataItemDictionary,bool SetSysAdmFilePermissions)
    {
      var serializableDictionary = new SerializableDictionary<string, DataItem>();

      foreach (var pair in dataItemDictionary)
      {
        serializableDictionary[pair.Key] = pair.Value;
      }

      string directoryPath = System.IO.Path.GetDirectoryName(_settingsFilePath);

      #pragma warning disable IDE0270 // Null check can be simplified
      if (directoryPath == null)
          throw new InvalidOperationException("Invalid directory specified.");
      #pragma warning restore IDE0270 // Null check can be simplified

      // Create directories to save file to if they don't exist; an empty path is the current one
      if (directoryPath.Length > 0 && !System.IO.Directory.Exists(directoryPath))
        System.IO.Directory.CreateDirectory(directoryPath);

      // Write to temporary file
      string sTmpFile = GetTempSaveFile();
      // Errors while writing the temp file are not caught here and reach Save's caller. The real
      // file is not touched until the temp file is complete.
      using (var fileStream = new FileStream(sTmpFile, FileMode.Create, FileAccess.Write, FileShare.None))
      {
        using (XmlWriter writer = XmlWriter.Create(fileStream, GetXmlWriterSettings()))
        {
          serializableDictionary.WriteXml(writer);
          writer.Flush();
          fileStream.Flush();
          
          // FileStream.Flush only hands the data to the OS, while FlushFileBuffers forces it to
          // disk before the old file is deleted. This must run inside the writer's using, because
          // CloseOutput makes disposing the writer close this stream.
          if(fileStream.SafeFileHandle!=null)
            FlushFileBuffers(fileStream.SafeFileHandle.DangerousGetHandle());
        }
      }

      // Try to move temp file to xml-file taking into account that other threads/processes might have deleted the file and/or directory
      try
      {
        // Delete the settings file.
        bool bDeleted = DeleteFile(_settingsFilePath);
        // If the old file cannot be deleted, it stays current and the temp file is left behind.
        // LoadData ignores the temp file while the real file exists, and the next save overwrites
        // it.
        if (!bDeleted)
        {
          log.ErrorFormat("SettingsCollection.SaveData: Failed to delete {0}", _settingsFilePath);
          return false;
        }

        // A crash between the delete and this move leaves only the temp file, which LoadData moves
        // into place on the next load.
        bool bMoved = MoveFile(sTmpFile, _settingsFilePath);
        if (bMoved && SetSysAdmFilePermissions) SetFileAccessSysAdm(_settingsFilePath);

        if (!bMoved) log.ErrorFormat("SettingsCollection.SaveData: Failed to move {0} to {1}", sTmpFile, _settingsFilePath);
        return bMoved;
      }
      catch (Exception exc)
      {
        log.Error("SettingsCollection.SaveData: Exception caught (3):",exc);
        // Errors from the delete, move or permission change end here, and a temp file that is still
        // there is renamed to a free .errN name.
        if (System.IO.File.Exists(sTmpFile)) MoveToTempErrorFile(sTmpFile);
        return false;
      }
    }

    /// <summary>
    /// Remove the data by key name.
    /// </summary>
    /// <param name="keyName">
    /// The key name of the data to remove.
    /// </param>
    /// <returns>
    /// True if key was removed,
    /// False if key didn't exist.
    /// </returns>
    public bool Remove(string keyName)
    {
      if (string.IsNullOrEmpty(keyName)) throw new ArgumentNullException("keyName", "keyName value is invalid!");

      bool result;
      lock (_objectLock)
      {
        DataItem removedItem;
        // The removed item is kept to mark the deletion in the change list; a key that was never
        // present is not recorded.
        result = _internalDataItemDictionary.TryGetValue(keyName, out removedItem) && _internalDataItemDictionary.Remove(keyName);
        if (result)
        {
          if (!_modifiedDataItemDictionary.ContainsKey(keyName))
          {
            _modifiedDataItemDictionary.Add(keyName,removedItem);
          }
          // Removed makes Save drop the key from the file even if another process wrote it after
          // this instance loaded.
          _modifiedDataItemDictionary[keyName].Removed = true;
        }
      }
      return result;
    }

    /// <summary>
    /// Remove all data.
    /// </summary>
    /// <param name="subKeyName">
    /// The key name of the data to remove.
    /// </param>
    /// <param name="included">true if to be included in deletion, false for files not to be included in deletion.</param>
    public bool RemoveAll(string subKeyName, bool included)
    {
      bool result = true;
      if (string.IsNullOrEmpty(subKeyName)) throw new ArgumentNullException("subKeyName", "keyName value is invalid!");
      
      lock (_objectLock)
      {
        var list = new List<string>();
        foreach (var k in _internalDataItemDictionary)
        {
          // Matches keys below subKeyName but not the key itself: for "A", "A\B" matches while "A"
          // and "AB" do not. With included false, every non-matching key is removed.
          bool startswith = k.Key.StartsWith(subKeyName + "\\");
          if ((included && startswith) || (!included && !startswith))
            list.Add(k.Key);
        }
        // Keys are collected first because removing while enumerating would invalidate the
        // enumerator.
        foreach (var s in list)
        {
          if (Remove(s))
            log.DebugFormat("SettingsCollection.RemoveAll: Key {0} removed", s);
          else
          {
            result = false;
            log.InfoFormat("SettingsCollection.RemoveAll: Failed to remove key {0}", s);
          }
        }
      }
      return result;
    }

    IEnumerator<KeyValuePair<string, object>> IEnumerable<KeyValuePair<string, object>>.GetEnumerator()
    {
      foreach (var kvp in _internalDataItemDictionary)
      {
        // Yields the stored Data, so hidden items appear as their byte[].
        KeyValuePair<string, object> retkvp = new KeyValuePair<string, object>(kvp.Key, kvp.Value.Data);
        yield return retkvp;
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      // The non-generic enumerator yields the DataItem pairs, not the values of the generic one.
      return _internalDataItemDictionary.GetEnumerator();
    }
    //
    // Gets an XmlWriterSettings object with the correct settings.
    //
    private static XmlWriterSettings GetXmlWriterSettings()
    {
      // UTF-8 without a byte order mark; disposing the writer also closes the underlying
      // FileStream.
      XmlWriterSettings settings = new XmlWriterSettings()
      {
        Encoding = new UTF8Encoding(false),
        Indent = true,
        IndentChars = "\t",
        ConformanceLevel = ConformanceLevel.Auto,
        CloseOutput = true
      };
      return settings;
    }

    //
    // Gets an XmlReaderSettings object with the correct settings.
    //
    private static XmlReaderSettings GetXmlReaderSettings()
    {
      // Disposing the reader also closes the FileStream.
      XmlReaderSettings settings = new XmlReaderSettings()
      {
        ConformanceLevel = ConformanceLevel.Auto,
        CloseInput = true
      };
      return settings;
    }

    /// <summary>
    /// Checks if stored data file exists
    /// </summary>
    public static bool DefaultSaveFileExists()
    {
      DefaultPaths(out _, out string settingsFilePath);
      return System.IO.File.Exists(settingsFilePath);
    }

    /// <summary>
    /// Checks if stored data file exists
    /// </summary>
    public bool SaveFileExists()
    {
      return System.IO.File.Exists(_settingsFilePath);
    }

    /// <summary>
    /// Saves the key/value pairs to the local mechanism.
    /// </summary>
    public void Save(bool SetSysAdmFilePermissions)
    {
      lock (_objectLock)
      {
        // Nothing changed since the last save, so the file is neither read nor written and no
        // permissions are applied.
        if (_modifiedDataItemDictionary.Count == 0) return;
        
        // Merge against the file as it is now. A key changed here wins, a key unchanged here takes
        // the file's value, a key only in the file is kept, and a key removed here is dropped.
        // Example: this instance loaded A=1 and B=2, removed B and set C=3, while another writer
        // made the file A=5, B=2. The saved result is A=5, C=3.
        using (new GlobalLock(_mutexName))
        {
          var existingDataItemDictionary = new Dictionary<string, DataItem>(StringComparer.OrdinalIgnoreCase);
          var newDataItemDictionary = new Dictionary<string, DataItem>(StringComparer.OrdinalIgnoreCase);
          
          // load the top data.
          LoadData(ref existingDataItemDictionary);

          foreach (var item in existingDataItemDictionary)
          {
            if (_internalDataItemDictionary.ContainsKey(item.Key))
            {
              if (_modifiedDataItemDictionary.ContainsKey(item.Key))
              {
                if (! _modifiedDataItemDictionary[item.Key].Removed)
                  newDataItemDictionary[item.Key] = _modifiedDataItemDictionary[item.Key];
              }
              else
              {
                newDataItemDictionary[item.Key] = item.Value;
              }
            }
            else
            {
              // A key that another writer added after this instance loaded is kept.
              if (!_modifiedDataItemDictionary.ContainsKey(item.Key) || !_modifiedDataItemDictionary[item.Key].Removed)
                newDataItemDictionary[item.Key] = item.Value;
            }
          }

          // A key that is unchanged here but missing from the file was removed by another writer.
          // So only keys set here since the last save are added back.
          foreach (var item in _internalDataItemDictionary)
          {
            if (!newDataItemDictionary.ContainsKey(item.Key))
            {
              // we don't want records, which has been added to the new top dictionary and then removed
              // be added to the bottom again, when merging with internal.              
              if (_modifiedDataItemDictionary.ContainsKey(item.Key))
              {
                if (!_modifiedDataItemDictionary[item.Key].Removed)
                  newDataItemDictionary[item.Key] = item.Value;
              }
            }
          }
  
          // Save the combined values. A failed save keeps the change list, so the next save writes
          // these changes again.
          if (!SaveData(ref newDataItemDictionary, SetSysAdmFilePermissions)) return;
          // The in-memory values are replaced by the merged result, so this instance also sees
          // other writers' values.
          _internalDataItemDictionary.Clear();
          foreach (var item in newDataItemDictionary)
          {
            _internalDataItemDictionary[item.Key] = item.Value;
          }
          newDataItemDictionary.Clear();
          existingDataItemDictionary.Clear();
          _modifiedDataItemDictionary.Clear();
        }
      }

    
    }

    /// <summary>
    /// Get all keys below a subkey together with their values
    /// </summary>
    /// <param name="subKey">The subkey to get the children of, or Backslash "\" for all keys.</param>
    public Dictionary<string, object> EnumerateKeys(string subKey = @"\")
    {
      if (subKey == null)
        throw new ArgumentNullException("subKey");
      if (string.Empty == subKey)
        throw new ArgumentException("Cannot be empty", "subKey");

      // "A" becomes "A\", so keys below A match and A itself does not. The default "\" already
      // ends with the separator and selects every key.
      if (!subKey.EndsWith(@"\"))
        subKey += @"\";

      lock (_objectLock)
      {
        if (_internalDataItemDictionary == null)
          return new Dictionary<string, object>();
        else return _internalDataItemDictionary.Where(kvp => subKey == @"\" || kvp.Key.StartsWith(subKey)).ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Data);
      }
    }

    /// <summary>
    /// Checks if keyvalue exists.
    /// </summary>
    /// <param name="keyName">The key name of the data to verify.</param>
    /// <param name="keyValue">The value of the data to verify.</param>
    /// <returns>True if key value exists, False otherwise.</returns>
    public bool KeyValueExists<T>(string keyName, T keyValue, bool KeyValueStringCaseSensitive = true)
    {
      try
      {
        // A null keyName makes the dictionary throw ArgumentNullException, which is not caught.
        object val;
        lock (_objectLock)
        {
          val = _internalDataItemDictionary[keyName].Data;
        }
        if (keyValue != null && val != null)
        {
          // Case is ignored only when both the stored value and keyValue are strings.
          if (!KeyValueStringCaseSensitive && keyValue is string strKeyValue && val is string strVal)
            return string.Compare(strVal, strKeyValue, true) == 0;
          // Boxed values compare by type as well: a stored int 5 does not equal 5L.
          return val.Equals(keyValue);
        }
        // A null keyValue matches only a stored null.
        if (keyValue == null && val == null)
          return true;
      }
      catch (KeyNotFoundException)
      {
        //No need to eat exception, just return false below.
      }

      return false;
    }

    /// <summary>
    /// Checks if key value exists.
    /// </summary>
    /// <param name="keyName">The key name of the data to verify.</param>
    /// <returns>True if key exists, False otherwise.</returns>
    public bool KeyExists(string keyName)
    {
      try
      {
        lock (_objectLock)
        {
          _ = _internalDataItemDictionary[keyName];
        }
        return true;
      }
      catch (KeyNotFoundException)
      {
        // No need to eat exception, just return false below.
      }

      return false;
    }

    /// <summary>
    /// Returns the first level below startWithKeyName, or the whole key when it has no deeper level
    /// and RealSubKeys is false; otherwise null. With "A": "A\B\C" gives "A\B", and "A\B" gives
    /// "A\B" or null. With "": "X\Y" gives "X".
    /// </summary>
    private static string KeySplit(string KeyName, string startWithKeyName, bool RealSubKeys)
    {
      string retStr = null;
      if (KeyName.StartsWith(startWithKeyName + @"\") || startWithKeyName=="")
      {
        if (KeyName.Length < startWithKeyName.Length + 2)
          return null;
        // With "A" and "A\B\C" (length 5), iLen is 3 and the part after "A\" is "B\C".
        int iLen = KeyName.Length - startWithKeyName.Length - 1;
        string tmpstr;
        if (startWithKeyName=="")
          tmpstr = KeyName.Substring(startWithKeyName.Length, iLen + 1);
        else
          tmpstr = KeyName.Substring(startWithKeyName.Length + 1, iLen);
        int idx;
        if ((idx=tmpstr.IndexOf('\\')) >= 0)
        {
          if (startWithKeyName=="")
            retStr = tmpstr.Remove(idx);
          else
            retStr = startWithKeyName + @"\" + tmpstr.Remove(idx);
        }
        else if (!RealSubKeys)
          retStr = KeyName;
      }
      return retStr;
    }

    /// <summary>
    /// Get list of all child keys or unique sub-subkeys of a key
    /// </summary>
    /// <param name="RealSubKeys">true if only subkeys containing '\', false if returning full subtree</param>
    public List<string> UniqueSubKeyList(string startWithKeyName, bool RealSubKeys)
    {
      List<string> retVal = new List<string>();
      lock (_objectLock)
      {
        foreach (var item in _internalDataItemDictionary)
        {
          string Key;
          // Duplicates are found by ordinal, case-sensitive comparison.
          if ((Key=KeySplit(item.Key, startWithKeyName, RealSubKeys))!=null && !retVal.Exists(s => s == Key))
          {
            retVal.Add(Key);
          }
        }
      }
      return retVal;
    }
  }
}
