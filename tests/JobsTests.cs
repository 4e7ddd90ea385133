/*
 * Tests RTDServer the way the spreadsheet would use it, against a MarketProvider served in the
 * same process through the shared ProviderFixture. A test starts a server with a TestUpdateEvent,
 * connects market or order cells with ConnectData, then pushes prices from the provider. Each push
 * must come back through UpdateNotify and RefreshData. The server is created on the test thread,
 * so pushes run on a separate thread while the test thread pumps Windows messages. Order tests
 * redirect Console to capture what the provider printed, and the registration test writes keys
 * under HKEY_CLASSES_ROOT and deletes them again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using Talvezo.RTD.Definitions;
using Talvezo.RTD.Server;
using Xunit;

namespace Talvezo.RTD.Tests
{
    /// <summary>
    /// The provider stand-in served in-process on port 8080 once for all tests, and the Logger
    /// pointed at a temporary file. The Logger's writer is stopped at the end so the process can exit.
    /// </summary>
    public class ProviderFixture : IDisposable
    {
        /// <summary>
        /// Created once for the whole Provider collection, so JobsTests and RulesTests share one
        /// served provider and its per-instrument handler lists.
        /// </summary>
        public MarketProvider.MarketProvider Provider = MarketProvider.MarketProvider.Serve();
        /// <summary>
        /// GetTempFileName creates an empty file; the Logger writes to it and the logging test
        /// reads it back.
        /// </summary>
        public string LogFile = Path.GetTempFileName();

        public ProviderFixture()
        {
            Logger.Current.Filename = LogFile;
        }

        public void Dispose()
        {
            Logger.Current.Stop();
        }
    }

    /// <summary>
    /// Test classes marked with this collection share one ProviderFixture instance, and xUnit does
    /// not run them in parallel with each other.
    /// </summary>
    [CollectionDefinition("Provider")]
    public class ProviderCollection : ICollectionFixture<ProviderFixture> { }

    public class TestUpdateEvent : Excel.IRTDUpdateEvent
    {
        /// <summary>
        /// PushAndRefresh compares this count before and after a push to see whether the server has
        /// notified.
        /// </summary>
        public int Notified;
        public bool Disconnected;
        public void UpdateNotify() { Notified++; }
        public void Disconnect() { Disconnected = true; }
    }

    [Collection("Provider")]
    public class JobsTests
    {
        private readonly ProviderFixture _fixture;
        // Created in each test, so that its control belongs to the thread that pumps its messages.
        private RTDServer _server;
        private readonly TestUpdateEvent _callback = new TestUpdateEvent();

        public JobsTests(ProviderFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// ConnectData takes the topic strings as a ref Array, so the params array is passed in
        /// through a local; getNewValues is always false here.
        /// </summary>
        private object Connect(int topicId, params object[] topic)
        {
            Array strings = topic;
            bool getNewValues = false;
            return _server.ConnectData(topicId, ref strings, ref getNewValues);
        }

        /// <summary>
        /// Only BidPx is set; every other price field keeps its default of zero.
        /// </summary>
        private static RtdPrice Price(string instrument, decimal bidPx)
        {
            RtdPrice price = new RtdPrice();
            price.Instrument = instrument;
            price.BidPx = bidPx;
            return price;
        }

        /// <summary>
        /// Pushes from another thread, as the provider's callback arrives, then pumps this thread's
        /// messages until the server notifies, and returns what RefreshData gives.
        /// </summary>
        private Array PushAndRefresh(RtdPrice price, out int count)
        {
            // Taken before the push, so only a new notification ends the wait below.
            int notified = _callback.Notified;
            // Join waits until Push has returned, which means every handler has run before pumping
            // starts.
            Thread provider = new Thread(() => _fixture.Provider.Push(price));
            provider.Start();
            provider.Join();
            Stopwatch watch = Stopwatch.StartNew();
            // Polls for up to 10 s; DoEvents runs whatever was posted to this thread's message
            // queue, which is where the server's control lives.
            while (_callback.Notified == notified && watch.ElapsedMilliseconds < 10000)
            {
                Application.DoEvents();
                Thread.Sleep(10);
            }
            Assert.True(_callback.Notified > notified, "UpdateNotify was not called");
            count = 0;
            // RefreshData fills count through the ref argument.
            return _server.RefreshData(ref count);
        }

        [Fact]
        public void MarketCellShowsPushedPricesAndTheLatestValueToANewCell()
        {
            _server = new RTDServer();
            try
            {
                // ServerStart and Heartbeat are both expected to return 1.
                Assert.Equal(1, _server.ServerStart(_callback));
                Assert.Equal(1, _server.Heartbeat());
                // A new market cell shows 0.0m before any price has arrived.
                Assert.Equal(0.0m, Connect(1, "Market", "JOB/MARKET", "BidPx"));
                int count;
                Array values = PushAndRefresh(Price("JOB/MARKET", 101.25m), out count);
                Assert.Equal(1, count);
                // Row 0 of the refreshed array holds the topic ID and row 1 holds the value, here
                // cell 1 = 101.25.
                Assert.Equal(1, values.GetValue(0, 0));
                Assert.Equal(101.25m, values.GetValue(1, 0));
                // A second cell on the same instrument, with the field name in lowercase, gets the
                // stored 101.25 at once, without another push.
                Assert.Equal(101.25m, Connect(2, "Market", "JOB/MARKET", "bidpx"));
            }
            finally
            {
                _server.ServerTerminate();
            }
        }

        /// <summary>
        /// Each row gives the expected end of the provider's printed line: a price the cell leaves
        /// blank reaches the provider as 0.0, so Market sends two zeros and StopLimit sends both
        /// prices.
        /// </summary>
        [Theory]
        [InlineData("Market", "", "", "Price[ 0.0 ] Price2[ 0.0 ] OrderType[ Market ]")]
        [InlineData("Limit", "101.5", "", "Price[ 101.5 ] Price2[ 0.0 ] OrderType[ Limit ]")]
        [InlineData("Stop", "99", "", "Price[ 99 ] Price2[ 0.0 ] OrderType[ Stop ]")]
        [InlineData("StopLimit", "99", "101.5", "Price[ 99 ] Price2[ 101.5 ] OrderType[ StopLimit ]")]
        public void OrderCellReachesTheProviderWithThePricesOfItsType(string type, string price, string price2, string expected)
        {
            // The provider runs in this process and prints to the same Console, so the output is
            // captured here.
            TextWriter console = Console.Out;
            StringWriter output = new StringWriter();
            _server = new RTDServer();
            try
            {
                _server.ServerStart(_callback);
                Console.SetOut(output);
                // An order cell's value is null.
                Assert.Null(Connect(1, "Order", "JOB/ORDER", "ACC1", "Sell", type, "10", price, price2));
            }
            finally
            {
                // Console is restored in finally, before the assertion, so a failing test does not
                // leave the output redirected.
                Console.SetOut(console);
                _server.ServerTerminate();
            }
            Assert.Contains("SendOrder Account[ ACC1 ] Instrument[ JOB/ORDER ] Side[ Sell ] Quantity[ 10 ] " + expected, output.ToString());
        }

        [Fact]
        public void RemovingCellsEndsTheSubscriptionWithTheLastCell()
        {
            _server = new RTDServer();
            try
            {
                _server.ServerStart(_callback);
                Connect(1, "Market", "JOB/REMOVE", "BidPx");
                Connect(2, "Market", "JOB/REMOVE", "BidPx");
                // Cell 2 still holds the subscription after cell 1 is removed.
                _server.DisconnectData(1);
                int count;
                Array values = PushAndRefresh(Price("JOB/REMOVE", 5m), out count);
                Assert.Equal(1, count);
                // Only topic 2 is refreshed.
                Assert.Equal(2, values.GetValue(0, 0));
                _server.DisconnectData(2);
                // Once the last cell is gone the provider has no handler left for the instrument,
                // so Push reaches 0 handlers.
                Assert.Equal(0, _fixture.Provider.Push(Price("JOB/REMOVE", 6m)));
            }
            finally
            {
                _server.ServerTerminate();
            }
        }

        [Fact]
        public void ServerTerminateUnsubscribesAllAndDisconnectsTheCallback()
        {
            _server = new RTDServer();
            _server.ServerStart(_callback);
            Connect(1, "Market", "JOB/TERMINATE", "BidPx");
            // One provider subscription exists while the cell is connected.
            Assert.Equal(1, _fixture.Provider.Push(Price("JOB/TERMINATE", 1m)));
            _server.ServerTerminate();
            // After ServerTerminate the subscription is gone and the callback's Disconnect has
            // been called.
            Assert.Equal(0, _fixture.Provider.Push(Price("JOB/TERMINATE", 2m)));
            Assert.True(_callback.Disconnected);
        }

        [Fact]
        public void RequestsAreLoggedWithTimestampAndThread()
        {
            string log = "";
            // The spreadsheet creates a new server after an earlier one's ServerTerminate.
            RTDServer earlier = new RTDServer();
            // Logger.Current is shared, so this checks that a later server's requests still reach
            // the file.
            earlier.ServerStart(new TestUpdateEvent());
            earlier.ServerTerminate();
            _server = new RTDServer();
            try
            {
                _server.ServerStart(_callback);
                Connect(7, "Market", "JOB/LOG", "BidPx");
                // Expects the date as dd-dd-yyyy, the time to milliseconds, the thread ID, the
                // topic ID and each topic string numbered from 1; Multiline with \r?$ lets the
                // pattern match one line ending in CRLF.
                Regex line = new Regex(@"^\d\d-\d\d-\d{4} \d\d:\d\d:\d\d\.\d{3} Thread\[ \d+ \] New Request TopicID\[ 7 \] 1\[ Market \] 2\[ JOB/LOG \] 3\[ BidPx \]\r?$", RegexOptions.Multiline);
                Stopwatch watch = Stopwatch.StartNew();
                // The log line is written after ConnectData returns, so the file is reread every
                // 50 ms for up to 10 s.
                while (!line.IsMatch(log) && watch.ElapsedMilliseconds < 10000)
                {
                    Thread.Sleep(50);
                    // FileShare.ReadWrite allows reading while the Logger still holds the file
                    // open for writing.
                    using (StreamReader reader = new StreamReader(new FileStream(_fixture.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        log = reader.ReadToEnd();
                }
                Assert.Matches(line, log);
            }
            finally
            {
                _server.ServerTerminate();
            }
        }
    }

    public class RegistrationTests
    {
        [Fact]
        public void RegistrationWritesProgrammableAndInprocServerAndUnregistrationRemovesIt()
        {
            // The class key is named after RTDServer's GUID, in uppercase and wrapped in braces.
            string clsid = @"CLSID\{" + typeof(RTDServer).GUID.ToString().ToUpper() + "}";
            // regasm's own part: the class key with its InprocServer32.
            Registry.ClassesRoot.CreateSubKey(clsid + @"\InprocServer32").Close();
            try
            {
                RTDServer.RegisterFunction(typeof(RTDServer));
                Assert.NotNull(Registry.ClassesRoot.OpenSubKey(clsid + @"\Programmable"));
                // After RegisterFunction, the InprocServer32 default value must end in
                // mscoree.dll.
                Assert.EndsWith(@"\mscoree.dll", (string)Registry.ClassesRoot.OpenSubKey(clsid + @"\InprocServer32").GetValue(""));
                RTDServer.UnregisterFunction(typeof(RTDServer));
                Assert.Null(Registry.ClassesRoot.OpenSubKey(clsid + @"\Programmable"));
            }
            finally
            {
                // Deletes the whole class key; false means no exception if it is already gone.
                Registry.ClassesRoot.DeleteSubKeyTree(clsid, false);
            }
        }
    }
}
