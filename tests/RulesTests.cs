/*
 * Checks the error texts that ConnectData, RtdMarket and RtdOrder give for bad topic strings. It
 * also checks how RtdHandler behaves when it is not connected, when a provider subscribe fails and
 * when one cell handler throws, and what RtdPrice.Merge copies. The class joins the Provider
 * collection because one test connects an RtdHandler to the served MarketProvider and pushes
 * through it.
 */
using System;
using Talvezo.RTD.Definitions;
using Talvezo.RTD.Server;
using Xunit;

namespace Talvezo.RTD.Tests
{
    [Collection("Provider")]
    public class RulesTests
    {
        private readonly ProviderFixture _fixture;

        public RulesTests(ProviderFixture fixture)
        {
            _fixture = fixture;
        }

        [Fact]
        public void UnknownRequestTypeShowsTheValidTypes()
        {
            RTDServer server = new RTDServer();
            try
            {
                server.ServerStart(new TestUpdateEvent());
                Array strings = new object[] { "Quote", "JOB/TYPE" };
                bool getNewValues = false;
                // An unknown request type is returned as the cell's value instead of being thrown.
                Assert.Equal("Invalid Request Type[ Quote ] Valid Values[ Market, Order ]", server.ConnectData(1, ref strings, ref getNewValues));
            }
            finally
            {
                server.ServerTerminate();
            }
        }

        /// <summary>
        /// Each row adds one more topic string, so each fails at the next check: first the
        /// instrument is missing, then the field, then the field is not a valid name.
        /// </summary>
        [Theory]
        [InlineData("Invalid request. Instrument not supplied.", "Market")]
        [InlineData("Invalid request. Price Field not supplied.", "Market", "X")]
        [InlineData("Invalid Price Field[ Bid ] Valid Values[ BidPx, BidQty, AskPx, AskQty, TradePx, TradeQty ]", "Market", "X", "Bid")]
        public void MarketRequestErrors(string expected, params object[] topic)
        {
            Array strings = topic;
            // The constructors throw a plain Exception; StartsWith allows more text after the
            // expected message.
            Exception e = Assert.Throws<Exception>(() => new RtdMarket(1, ref strings));
            Assert.StartsWith(expected, e.Message);
        }

        [Theory]
        [InlineData("Invalid Side[ None ]. Valid Values[ Buy, Sell ]", "None", "Limit", "1", "1")]
        [InlineData("Invalid Side[ Hold ]. Valid Values[ Buy, Sell ]", "Hold", "Limit", "1", "1")]
        [InlineData("Invalid Order Type[ None ]. Valid Values[ Market, Limit, Stop, StopLimit ]", "Buy", "None", "1", "1")]
        [InlineData("Invalid Order Type[ Iceberg ]. Valid Values[ Market, Limit, Stop, StopLimit ]", "Buy", "Iceberg", "1", "1")]
        [InlineData("Invalid Quantity[ ten ]", "Buy", "Market", "ten")]
        [InlineData("Invalid request. Limit price not supplied.", "Buy", "Limit", "1")]
        [InlineData("Invalid Limit price[ x ]", "Buy", "Limit", "1", "x")]
        [InlineData("Invalid request. Stop price not supplied.", "Buy", "Stop", "1")]
        [InlineData("Invalid Stop price[ x ]", "Buy", "Stop", "1", "x")]
        [InlineData("Invalid request. Limit and/or Stop Price not supplied.", "Buy", "StopLimit", "1", "1")]
        [InlineData("Invalid Price[ x ]", "Buy", "StopLimit", "1", "1", "x")]
        public void OrderRequestErrors(string expected, params object[] fromSide)
        {
            // Topic strings become "Order", "X", "ACC1", then the row's values; for example Buy,
            // Limit, 1 leaves out the limit price.
            Array strings = new object[3 + fromSide.Length];
            strings.SetValue("Order", 0);
            strings.SetValue("X", 1);
            strings.SetValue("ACC1", 2);
            Array.Copy(fromSide, 0, strings, 3, fromSide.Length);
            Exception e = Assert.Throws<Exception>(() => new RtdOrder(1, ref strings));
            Assert.StartsWith(expected, e.Message);
        }

        [Fact]
        public void HandlerRefusesSubscriptionsWhenNotConnected()
        {
            RtdHandler handler = new RtdHandler();
            // Without Connect, both Subscribe and UnSubscribe throw "Not Connected".
            Assert.Equal("Not Connected", Assert.Throws<Exception>(() => handler.Subscribe("X", p => { })).Message);
            Assert.Equal("Not Connected", Assert.Throws<Exception>(() => handler.UnSubscribe("X", p => { })).Message);
        }

        private class FailingOnceProvider : IRtdProvider
        {
            public int Subscribes;
            public void Subscribe(string instrument, IMarketHandler handler)
            {
                // Only the first call throws; Subscribes counts every call, including the failed
                // one.
                if (Subscribes++ == 0)
                    throw new Exception("provider down");
            }
            public void Unsubscribe(string instrument, IMarketHandler handler) { }
            public void SendOrder(string account, string instrument, RtdOrderSide side, int quantity, decimal price, decimal price2, RtdOrderType orderType) { }
        }

        /// <summary>
        /// Sets the protected _rtd directly in place of Connect, so the fake provider is used.
        /// </summary>
        private class ProviderRtdHandler : RtdHandler
        {
            public ProviderRtdHandler(IRtdProvider provider)
            {
                _rtd = provider;
            }
        }

        [Fact]
        public void FailedProviderSubscribeLeavesNoEntrySoTheNextOneRetries()
        {
            FailingOnceProvider provider = new FailingOnceProvider();
            RtdHandler handler = new ProviderRtdHandler(provider);
            int calls = 0;
            // calls counts the prices delivered to this cell.
            RtdPriceHandler cell = p => calls++;
            Assert.Throws<Exception>(() => handler.Subscribe("X", cell));
            Assert.Equal(0, calls);
            handler.Subscribe("X", cell);
            // The second Subscribe reaches the provider again, so the failed call left no entry
            // behind.
            Assert.Equal(2, provider.Subscribes);
            // The successful Subscribe delivers one price to the cell even though this provider
            // never pushes.
            Assert.Equal(1, calls);
        }

        [Fact]
        public void OneThrowingHandlerDoesNotStopTheOthers()
        {
            RtdHandler handler = new RtdHandler();
            // Connect reaches the MarketProvider served by the fixture.
            handler.Connect();
            decimal received = 0m;
            try
            {
                // Throws only for a nonzero bid, so only the pushed price of 3 makes this handler
                // fail.
                handler.Subscribe("RULE/HANDLERS", p => { if (p.BidPx != 0m) throw new Exception("cell failed"); });
                handler.Subscribe("RULE/HANDLERS", p => received = p.BidPx);
                RtdPrice price = new RtdPrice();
                price.Instrument = "RULE/HANDLERS";
                price.BidPx = 3m;
                // Both cells share one provider subscription, so Push reaches 1 handler.
                Assert.Equal(1, _fixture.Provider.Push(price));
                // The second cell still received 3 after the first handler threw.
                Assert.Equal(3m, received);
            }
            finally
            {
                handler.Disconnect();
            }
        }

        [Fact]
        public void MergeKeepsInstrumentAndTakesEveryOtherField()
        {
            RtdPrice stored = new RtdPrice();
            stored.Instrument = "A";
            stored.BidPx = 9m;
            RtdPrice update = new RtdPrice();
            update.Instrument = "B";
            update.AskPx = 1m;
            update.BidQty = 2;
            update.AskQty = 3;
            update.TradePx = 4m;
            update.TradeQty = 5;
            // Merge copies every field except Instrument, including the zero BidPx, so 9 becomes
            // 0.
            stored.Merge(update);
            Assert.Equal("A", stored.Instrument);
            Assert.Equal(new object[] { 0m, 1m, 2, 3, 4m, 5 }, new object[] { stored.BidPx, stored.AskPx, stored.BidQty, stored.AskQty, stored.TradePx, stored.TradeQty });
        }
    }
}
