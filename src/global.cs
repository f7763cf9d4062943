/*
 * Provides unrelated helpers that share no state: a named system-wide mutex held by a GlobalLock
 * object, a value wrapper with a hidden flag, conversion of objects to and from byte arrays
 * through BinaryFormatter, a stopwatch that logs how long a code region took, and a dictionary
 * that reads and writes itself as XML. GlobalLock and RegionTimer both start their work in the
 * constructor and finish it in Dispose, so the guarded or timed code lies between construction and
 * Dispose, typically inside a using block.
 */
using Privevex.Utility;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Formatters.Binary;
using System.IO;
using log4net;
using System;
using System.Globalization;
using System.Security.Permissions;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Threading;

namespace Privevex.Utility {
    #region class GlobalLock
    /// <summary>
    /// Holds ownership of a named mutex from construction until Dispose; construction blocks until
    /// the mutex is owned or throws GlobalLockTimeoutException.
    /// </summary>
    public sealed class GlobalLock : IDisposable {
        #region Instance Fields
      private bool _createdNew;
      private string _mutexName;
      private Mutex _mLocked = null;
      /// <summary>
      /// A newly created mutex is then owned by this thread at once, with no wait.
      /// </summary>
      private bool _initiallyOwned = true;
      /// <summary>
      /// -1 makes the wait in GetLock indefinite.
      /// </summary>
      private int _timeout = -1;
      /// <summary>
      /// The rule grants Everyone full control, so processes running under other accounts can open
      /// and wait on the same named mutex.
      /// </summary>
      readonly MutexSecurity    _mutexSecurity = new MutexSecurity();
      readonly MutexAccessRule _mutexAccessRule = new MutexAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), MutexRights.FullControl, AccessControlType.Allow);
        #endregion

        private GlobalLock() { }
        #region Constructors & Destructor
        public GlobalLock(string mutexName) {
            if (mutexName == null)                throw new ArgumentNullException("mutexName", "Value is null!");
            if (mutexName.Length == 0)            throw new ArgumentException("Value is invalid!", "mutexName");
            _mutexName = mutexName;
            GetLock();
        }
      // ---------------------------------------------------------------------------------------
        public GlobalLock(string mutexName, int timeout) {
            if (mutexName  == null)               throw new ArgumentNullException("mutexName", "Value is null!");
            if (mutexName.Length == 0)            throw new ArgumentException("Value is invalid!", "mutexName");
            // Only -1 (wait forever) and values of zero or more are accepted; 0 tests the mutex
            // once without waiting.
            if (timeout < -1)                     throw new ArgumentOutOfRangeException("timeout", "Value is invalid!");
            _mutexName = mutexName;
            _timeout = timeout;
            GetLock();
        }
      // ---------------------------------------------------------------------------------------

      private void GetLock() {
         bool gotLock = false;

         _mutexSecurity.AddAccessRule(_mutexAccessRule);
         // When the mutex already exists, the Mutex constructor ignores the ownership request and
         // sets _createdNew to false, so ownership must then be gained by waiting.
         _mLocked = new Mutex(_initiallyOwned, _mutexName, out _createdNew, _mutexSecurity);
         if (!_createdNew) {
              // With a timeout of 5000 this blocks up to five seconds; false means the
              // synchronization context is not exited during the wait.
              gotLock = _mLocked.WaitOne(_timeout, false);
              if (!gotLock) {
                  // The handle is closed here because the constructor fails and the caller gets no
                  // object to dispose.
                  _mLocked.Close();
                  throw new GlobalLockTimeoutException(
                                    String.Format(CultureInfo.InvariantCulture,
                                                 "Failed to obtain GlobalLock '{0}' within the specified time limit ({1} mSec.)!", _mutexName, _timeout));
              }
         }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// ReleaseMutex must run on the thread that acquired the mutex, so Dispose belongs on the
        /// constructing thread; nulling the field makes a second Dispose do nothing.
        /// </summary>
        private void Dispose(bool disposing) {
            if (disposing) {
               if (_mLocked != null) {
                   _mLocked.ReleaseMutex();
                   _mLocked.Close();
                   _mLocked = null;
               }
            }
        }
        #endregion

        #region IDisposable Members
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);  // if implementing a finalizer...
        }
        #endregion
    }
    #endregion

    #region class GlobalLockTimeoutException
    /// <summary>
    /// Raised by GlobalLock when the mutex is not obtained within the given timeout.
    /// </summary>
    [Serializable]
    public class GlobalLockTimeoutException : Exception {
      public GlobalLockTimeoutException() : base() { }
      public GlobalLockTimeoutException(string message) : base(message) { }
      /// <summary>
      /// Used by binary deserialization to rebuild the exception.
      /// </summary>
      protected GlobalLockTimeoutException(SerializationInfo info, StreamingContext context) : base(info, context) { }
      public GlobalLockTimeoutException(string message, Exception innerException) : base(message, innerException) { }
   }
   #endregion

    /// <summary>
    /// Wraps an arbitrary value with a Hidden flag and a Removed flag; both binary and XML
    /// serialization carry only Data and Hidden.
    /// </summary>
    [Serializable]
    [System.Xml.Serialization.XmlInclude(typeof(string[]))]  // multi-string registry values
    public sealed class DataItem : ISerializable {
        #region Instance Fields
      private object   _data = null;  // orig...
      private bool     _hidden;
      private bool     _removed;
        #endregion
        public DataItem() { }

        public DataItem(object data) {
            _data = data;
        }

        public DataItem(object data, bool hidden) {
            _data   = data;
            _hidden = hidden;
        }

        public object Data {
            get { return _data; }
            set { _data = value; }
        }

        [System.Xml.Serialization.XmlAttribute("Hidden")]
        public bool Hidden {
            get { return _hidden; }
            set { _hidden = value; }
        }

        /// <summary>
        /// Removed is written by neither serializer, so every deserialized item starts with Removed
        /// set to false.
        /// </summary>
        [System.Xml.Serialization.XmlIgnore]
        public bool Removed {
            get { return _removed; }
            set { _removed = value; }
        }

        #region Serialization
        /// <summary>
        /// Reads back exactly the two names that GetObjectData writes; renaming one side breaks
        /// reading of stored data.
        /// </summary>
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        private DataItem(SerializationInfo info, StreamingContext context) {
            _data   = info.GetValue("Data",   typeof(object));
            _hidden = info.GetBoolean("Hidden");
        }
       // ---------------------------------------------------------------------------------------
        [SecurityPermission(SecurityAction.Demand, SerializationFormatter = true)]
        void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context) {
            info.AddValue("Data",   _data);
            info.AddValue("Hidden", _hidden);
        }
        #endregion
      }

    #region class Obfuscator
    /// <summary>
    /// The link demand requires the immediate caller's assembly to be strong-named with this public
    /// key.
    /// </summary>
    [StrongNameIdentityPermission(SecurityAction.LinkDemand, PublicKey = "0024000004800000940000000602000000240000525341310004000001000100efc3b8412b0cb2e06553d994830aa5f6fc344340b45e219fab0dca4fb1f536cc4edadf0a641162e458c76c59016709ea75e27c95f7168fdafee0ae624da54d07bf6e67362dc5f8fc78d27d267bc649d5dec07b5ddbc94a6e735bde9be316f9b19cb6645adf54862fc2073d406ea89b4b66d73d44eaf43592fbdd17ec6276cbbd")]
      public sealed class Obfuscator {
      private Obfuscator() { }
        /// <summary>
        /// Serializes the data and calls the method that obfuscates the serialized data.
        /// </summary>
        /// <param name="data">data to be safeguared. ex: per user credentials</param>
        /// <returns>the resulting obfuscated data</returns>
        public static byte[] GetHiddenData(object data) {
            byte[] tmp;
            using (MemoryStream fs = new MemoryStream()) {
                BinaryFormatter serF = new BinaryFormatter();
                serF.Serialize(fs, data);
                tmp = fs.ToArray();
            }
            // GetHiddenObject feeds stored bytes through ReadData before deserializing, so
            // WriteData and ReadData must remain inverses for a round trip to return an equal
            // object.
            return WriteData(tmp);
        }
        /// <summary>
        /// Retrieve an object from obfuscated data.
        /// </summary>
        /// <param name="data">The (previouslly) obfuscated data</param>
        /// <returns>the object serialized in this data</returns>
        public static object GetHiddenObject(byte[] data) {
            object hidden;
            // The stream wraps the array returned by ReadData, and Deserialize reads the first
            // serialized object from it.
            using (MemoryStream fs = new MemoryStream(ReadData(data))) {
                BinaryFormatter serF = new BinaryFormatter();
                hidden = serF.Deserialize(fs);
            }
            return hidden;
        }
        /// <summary>
        /// prior to writing the input, obfuscate it's data
        /// </summary>
        /// <param name="input"></param>
        /// <returns>the obfuscated data for storage</returns>
        private static byte[] WriteData(byte[] input) {
            return input;
        }
        /// <summary>
        /// when retrieving an object, parse it back to a serialized object.
        /// </summary>
        /// <param name="input"></param>
        /// <returns>the deobfuscated, serialized data</returns>
        private static byte[] ReadData(byte[] input) {
            return input;
        }
    }
    #endregion

    #region class RegionTimer
    /// <summary>
    /// Measures the time between construction and Dispose and logs it, at warning level when it
    /// exceeds the given tick count and at debug level otherwise.
    /// </summary>
    public sealed class RegionTimer : IDisposable {
        #region Instance Fields
      private long   _warningLevel = long.MaxValue;  // without a warning level the end is logged at debug level
      private string _regionName;
      private Stopwatch stopwatch = new Stopwatch();
        #endregion

        #region Constructors & Destructor
        public RegionTimer(string name) : base() {
            _regionName = name;
            // The message is logged before the stopwatch starts, so logging time is not counted in
            // the measurement.
            if (log.IsDebugEnabled)    log.DebugFormat("Start Profiling: region #{0}#", _regionName);
            stopwatch.Start();
        }
      // ------------------------------------------------------------------------------------------------------
        public RegionTimer(string name, long warningLevel) : this(name) {
            // The threshold is compared with Stopwatch.ElapsedTicks, so it is in raw timer ticks,
            // not TimeSpan ticks.
            _warningLevel = warningLevel;
        }
        // ------------------------------------------------------------------------------------------------------
        ~RegionTimer() { Dispose(false); }
        #endregion

        #region IDisposable Members
        public void Dispose() {
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion

        #region Internal Methods
        /// <summary>
        /// The flag is true when called from Dispose and false when called from the finalizer.
        /// </summary>
        private void Dispose(bool disposed) {
            stopwatch.Stop();

            // Reaching here from the finalizer means the region's end is only known at collection
            // time, so the measured time is longer than the region itself.
            if (!disposed) if (log.IsErrorEnabled) log.ErrorFormat("Region #{0}# not finalized by Dispose call!", _regionName);

            // Example: with Stopwatch.Frequency at 10,000,000 and a warning level of 10000, any
            // region over one millisecond is logged as a warning; the default long.MaxValue is
            // never exceeded.
            if (stopwatch.ElapsedTicks > _warningLevel) {
                if (log.IsWarnEnabled)   log.WarnFormat("End Profiling: [{0}] elapsed timer ticks in region #{1}#", stopwatch.ElapsedTicks, _regionName);
            }
            else {
                if (log.IsDebugEnabled)  log.DebugFormat("End Profiling: [{0}] elapsed timer ticks in region #{1}#", stopwatch.ElapsedTicks, _regionName);
            }
        }
        #endregion

        #region Private Fields
        /// <summary>
        /// One logger per class, named after RegionTimer's type.
        /// </summary>
        private static readonly ILog log = LogManager.GetLogger(MethodBase.GetCurrentMethod().DeclaringType);
        #endregion
    }
    #endregion

    #region class SerializableDictionary<TKey, TValue>
    /// <summary>
    /// A Dictionary that XmlSerializer can handle through IXmlSerializable, written as a Settings
    /// element holding item, key and value elements.
    /// </summary>
    [Serializable]
    public sealed class SerializableDictionary<TKey, TValue> : Dictionary<TKey, TValue>, System.Xml.Serialization.IXmlSerializable where TValue : new() {
        public SerializableDictionary() : base() { }
        // --------------------------------------------------------------------
        private SerializableDictionary(SerializationInfo info, StreamingContext context) : base(info, context) { }

        #region IXmlSerializable Members
        public System.Xml.Schema.XmlSchema GetSchema() {
            // No schema is provided, which IXmlSerializable permits.
            return null;
        }

        /// <remarks>
        /// basiert auf der Annahme, dass die Datei bis auf die Dictionary Einträge alles ignoriert
        /// sonst Header ignorieren, prüfen ob noch <see cref="System.Xml.XmlReader.EOF"/>...
        /// </remarks>
        public void ReadXml(System.Xml.XmlReader reader) {
            TKey k;
            TValue v;
            var serKey = new System.Xml.Serialization.XmlSerializer(typeof(TKey));
            var serVal = new System.Xml.Serialization.XmlSerializer(typeof(TValue));

          // The reader arrives on the enclosing element's start tag, so Read steps past it towards
          // Settings.
          reader.Read();
          reader.MoveToContent();
          // This must be checked before ReadStartElement, which consumes all of an empty Settings
          // element, leaving no end tag to read later.
          bool emptySettings = reader.IsEmptyElement;
          reader.ReadStartElement("Settings");

          do {
              reader.MoveToContent();
              if      (reader.NodeType == System.Xml.XmlNodeType.EndElement) {
                  // consume </Settings> and, when this dictionary is a member of another object, the end of its element
                  if (!emptySettings) reader.ReadEndElement();
                  if (reader.MoveToContent() == System.Xml.XmlNodeType.EndElement) reader.ReadEndElement();
                  return;
              }
              else if (reader.NodeType == System.Xml.XmlNodeType.None)       return;

              // Each entry must appear as item containing key then value, each holding one element
              // written by XmlSerializer for its type.
              reader.ReadStartElement("item");
              reader.ReadStartElement("key");
              k = (TKey)serKey.Deserialize(reader);
              reader.ReadEndElement();
              reader.ReadStartElement("value");
              v = (TValue)serVal.Deserialize(reader);
              reader.ReadEndElement();
              reader.ReadEndElement();

              // Add throws on a duplicate key, leaving the entries read before it in the
              // dictionary.
              Add(k ,v);
          }
          while (!reader.EOF);
        }
        // --------------------------------------------------------------------
        public void WriteXml(System.Xml.XmlWriter writer) {
            // XmlSerializer builds serializers for the key and value types here, once per call.
            System.Xml.Serialization.XmlSerializer serKey = new System.Xml.Serialization.XmlSerializer(typeof(TKey));
            System.Xml.Serialization.XmlSerializer serVal = new System.Xml.Serialization.XmlSerializer(typeof(TValue));

            // Each entry is first serialized to this stream, so an entry that cannot be serialized
            // fails before any of its elements reach the writer.
            using (MemoryStream memStrm = new MemoryStream()) {    // try some validation before actually writing...
               writer.WriteStartElement("Settings");
                  foreach (TKey entry in this.Keys) {
                     try {
                              TValue value = this[entry];
                        // The stream keeps the output of every trial; only the exception matters
                        // here.
                        serKey.Serialize(memStrm, entry);
                        serVal.Serialize(memStrm, value);

                        writer.WriteStartElement("item");
                        writer.WriteStartElement("key");
                        // Serialize writes a complete element for the key, such as a string
                        // element, inside the key element.
                        serKey.Serialize(writer, entry);
                        writer.WriteEndElement();
                        writer.WriteStartElement("value");
                        serVal.Serialize(writer, value);
                        writer.WriteEndElement();
                        writer.WriteEndElement();
                     }
                     catch (Exception ex) {
                        Trace.WriteLine(ex);
                        // WriteEndElement closes the innermost open element, which is Settings
                        // when the trial serialization failed; the writer is then closed and the
                        // exception rethrown.
                        writer.WriteEndElement();
                        writer.Close();
                        throw;
                     }
                  }
               // Closes Settings; the caller closes the enclosing element, matching the two end
               // elements ReadXml consumes.
               writer.WriteEndElement();
            }
        }
        #endregion
    }
    #endregion
}
