using System.Threading;
using GrpcClients;
using TagReaderStandIn;
using Xunit;

namespace Tests
{
    /// <summary>
    /// The client library's TagReaderApi against a tag reader server started in this process.
    /// </summary>
    public class TagReaderApiTests : System.IDisposable
    {
        /// <summary>
        /// Static, so one server serves every test of the class for the whole run.
        /// </summary>
        private static readonly TagReaderService s_reader = new TagReaderService();
        private static readonly Grpc.Core.Server s_server = s_reader.Start();

        public TagReaderApiTests()
        {
            // Each test starts with an empty cache.
            TagReaderApi.Reset();
        }

        public void Dispose()
        {
            // A running watchdog would otherwise clear the cache during the next test.
            TagReaderApi.StopWatchDog();
        }

        [Fact]
        public void ReadReturnsAndCachesTheIdAndAFailedReadKeepsIt()
        {
            s_reader.TagIds.Enqueue("04a1b2c3");

            // One queued id is served per read.
            Assert.Equal("04a1b2c3", TagReaderApi.Read());
            Assert.True(TagReaderApi.HasCachedID());
            // Nothing is queued now, so this read fails and the cached id must be returned.
            Assert.Equal("04a1b2c3", TagReaderApi.Read());
        }

        [Fact]
        public void TheWatchdogAndResetClearTheCache()
        {
            int cleared = 0;
            // The event is raised on the watchdog's thread, hence Interlocked.
            System.EventHandler onCleared = (sender, e) => Interlocked.Increment(ref cleared);
            TagReaderApi.CacheClearedEventHandler += onCleared;
            try
            {
                s_reader.TagIds.Enqueue("0011");
                TagReaderApi.Read();
                TagReaderApi.ChangeWatchDogTimeout(100);
                TagReaderApi.StartWatchDog();
                // 600 ms is six times the 100 ms timeout, yet the event must fire only once.
                Thread.Sleep(600);
                Assert.False(TagReaderApi.HasCachedID());
                Assert.Equal(1, cleared);

                s_reader.TagIds.Enqueue("0022");
                TagReaderApi.Read();
                // Reset also raises the cleared event, which is why the count reaches 2.
                TagReaderApi.Reset();
                Assert.False(TagReaderApi.HasCachedID());
                Assert.Equal(2, cleared);
            }
            finally
            {
                TagReaderApi.CacheClearedEventHandler -= onCleared;
            }
        }

        [Fact]
        public void GetStatusCopiesEveryReadersDevices()
        {
            s_reader.Readers[TagReaderApi.APIName.PCPROXAPI] = new System.Collections.Generic.List<string> { "reader1", "reader2" };
            s_reader.Readers[TagReaderApi.APIName.ACSAPI] = new System.Collections.Generic.List<string> { "acs1" };

            var status = TagReaderApi.GetStatus();

            // Two entries are expected, in this order. ACSAPI is reported as "AcsApi".
            Assert.Equal(2, status.Length);
            Assert.Equal(new[] { "reader1", "reader2" }, status[0].Devices);
            Assert.Equal("AcsApi", status[1].ApiName);
            Assert.Equal(new[] { "acs1" }, status[1].Devices);
        }
    }
}
