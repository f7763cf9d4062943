using System;
using System.Linq;
using System.Threading;
using log4net.Appender;
using log4net.Config;
using log4net.Core;
using Xunit;

namespace Privevex.Utility.Tests
{
  /// <summary>
  /// GlobalLock between threads, and the level of RegionTimer's End Profiling line.
  /// </summary>
  public sealed class GlobalTests
  {
    [Fact]
    public void GlobalLockTimesOutWhileAnotherThreadHoldsIt()
    {
      string name = "PRIVEVEX_Tests_" + Guid.NewGuid();
      var locked = new ManualResetEventSlim();
      var release = new ManualResetEventSlim();
      var holder = new Thread(() =>
      {
        using (new GlobalLock(name))
        {
          locked.Set();
          release.Wait();
        }
      });
      holder.Start();
      locked.Wait();

      Assert.Throws<GlobalLockTimeoutException>(() => new GlobalLock(name, 100));
      release.Set();
      holder.Join();
      new GlobalLock(name, 1000).Dispose();
    }

    [Fact]
    public void RegionTimerWarnsOnlyAboveItsWarningLevel()
    {
      var appender = new MemoryAppender();
      BasicConfigurator.Configure(appender);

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
