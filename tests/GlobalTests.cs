/*
 * Three xUnit tests. In the first, one thread holds a named GlobalLock while another thread times
 * out trying to take it. In the second, an array of objects, each holding a
 * SerializableDictionary, round-trips through XmlSerializer. In the third, RegionTimer's End
 * Profiling log line is checked for its level against the warning threshold it is given.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

namespace Privevex.Utility.Tests
{
  /// <summary>
  /// GlobalLock between threads, the level of RegionTimer's End Profiling line, and
  /// SerializableDictionary inside another object.
  /// </summary>
  public sealed class GlobalTests
  {
    /// <summary>
    /// An object with a dictionary followed by another member.
    /// </summary>
    public sealed class Holder
    {
      public SerializableDictionary<string, DataItem> Items = new SerializableDictionary<string, DataItem>();
      public string After;
    }

    [Fact]
    public void GlobalLockTimesOutWhileAnotherThreadHoldsIt()
    {
      // A fresh Guid makes this lock name unique, so it cannot clash with another test or process.
      string name = "PRIVEVEX_Tests_" + Guid.NewGuid();
      var locked = new ManualResetEventSlim();
      var release = new ManualResetEventSlim();
      var holder = new Thread(() =>
      {
        using (new GlobalLock(name))
        {
          // The signal is set only inside the using block, so the main thread tries the lock only
          // while it is held.
          locked.Set();
          release.Wait();
        }
      });
      holder.Start();
      locked.Wait();

      // While another thread holds the lock, a wait of 100 ends in GlobalLockTimeoutException.
      Assert.Throws<GlobalLockTimeoutException>(() => new GlobalLock(name, 100));
      release.Set();
      holder.Join();
      new GlobalLock(name, 1000).Dispose();
    }

    [Fact]
    public void SerializableDictionaryAsAMemberLeavesTheReaderAfterIt()
    {
      // Serializing an array puts two holders side by side. If a dictionary read past its own end,
      // the second holder or its After field would come back wrong.
      var serializer = new XmlSerializer(typeof(Holder[]));
      var full = new Holder { After = "end" };
      full.Items["A"] = new DataItem("1");
      var writer = new StringWriter();
      // The first holder's empty dictionary is the last thing in its element.
      serializer.Serialize(writer, new[] { new Holder(), full });

      var read = (Holder[])serializer.Deserialize(new StringReader(writer.ToString()));
      Assert.Equal(2, read.Length);
      Assert.Empty(read[0].Items);
      Assert.Equal("end", read[1].After);
      Assert.Equal("1", read[1].Items["A"].Data);
    }

    [Fact]
    public void RegionTimerWarnsOnlyAboveItsWarningLevel()
    {
      var appender = new MemoryAppender();
      BasicConfigurator.Configure(appender);

      // Any elapsed time passes a threshold of 0, so Slow's end line is expected at Warn. Nothing
      // can pass long.MaxValue, so Fast's stays at Debug.
      using (new RegionTimer("Slow", 0))
      {
        Thread.Sleep(5);
      }
      using (new RegionTimer("Fast", long.MaxValue))
      {
      }

      LoggingEvent[] ends = appender.GetEvents().Where(e => e.RenderedMessage.StartsWith("End Profiling")).ToArray();
      Assert.Equal(Level.Warn, ends.Single(e => e.RenderedMessage.EndsWith("#Slow#")).Level);
      Assert.Equal(Level.Debug, ends.Single(e => e.RenderedMessage.EndsWith("#Fast#")).Level);
    }
  }
}
