// Stand-in for the market provider, the separate trading server that RtdHandler.Connect reaches at
// tcp://localhost:8080/MarketProvider.rem. It keeps each instrument's handlers, prints every call it
// takes, and pushes the prices typed on standard input to the handlers of their instrument.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Tcp;
using System.Runtime.Serialization.Formatters;
using Talvezo.RTD.Definitions;

namespace MarketProvider
{
    public class MarketProvider : MarshalByRefObject, IRtdProvider
    {
        public const string Usage = "INSTRUMENT BidPx BidQty AskPx AskQty TradePx TradeQty";

        protected Dictionary<string, List<IMarketHandler>> _handlers = new Dictionary<string, List<IMarketHandler>>();

        public void Subscribe(string instrument, IMarketHandler handler)
        {
            Console.WriteLine("Subscribe Instrument[ " + instrument + " ] Handler[ " + handler + " ]");
            lock (_handlers)
            {
                if (!_handlers.ContainsKey(instrument))
                    _handlers[instrument] = new List<IMarketHandler>();
                _handlers[instrument].Add(handler);
            }
        }

        public void Unsubscribe(string instrument, IMarketHandler handler)
        {
            Console.WriteLine("Unsubscribe Instrument[ " + instrument + " ] Handler[ " + handler + " ]");
            lock (_handlers)
            {
                if (_handlers.ContainsKey(instrument))
                    _handlers[instrument].Remove(handler);
            }
        }

        public void SendOrder(string account, string instrument, RtdOrderSide side, int quantity, decimal price, decimal price2, RtdOrderType orderType)
        {
            Console.WriteLine("SendOrder Account[ " + account + " ] Instrument[ " + instrument + " ] Side[ " + side + " ] Quantity[ " + quantity
                + " ] Price[ " + price + " ] Price2[ " + price2 + " ] OrderType[ " + orderType + " ]");
        }

        /// <summary>
        /// Sends the price to every handler subscribed to its instrument and returns how many got it.
        /// </summary>
        public int Push(RtdPrice price)
        {
            List<IMarketHandler> list;
            lock (_handlers)
            {
                if (!_handlers.ContainsKey(price.Instrument))
                    return 0;
                list = new List<IMarketHandler>(_handlers[price.Instrument]);
            }
            foreach (IMarketHandler handler in list)
                handler.OnPriceUpdate(price);
            return list.Count;
        }

        /// <summary>
        /// Reads a line in RtdPriceField's order; null when it does not parse.
        /// </summary>
        public static RtdPrice Parse(string line)
        {
            string[] parts = line.Split(new char[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
            decimal bidPx, askPx, tradePx;
            int bidQty, askQty, tradeQty;
            if (parts.Length != 7
                || !Decimal.TryParse(parts[1], NumberStyles.Number, CultureInfo.InvariantCulture, out bidPx)
                || !Int32.TryParse(parts[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out bidQty)
                || !Decimal.TryParse(parts[3], NumberStyles.Number, CultureInfo.InvariantCulture, out askPx)
                || !Int32.TryParse(parts[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out askQty)
                || !Decimal.TryParse(parts[5], NumberStyles.Number, CultureInfo.InvariantCulture, out tradePx)
                || !Int32.TryParse(parts[6], NumberStyles.Integer, CultureInfo.InvariantCulture, out tradeQty))
                return null;
            RtdPrice price = new RtdPrice();
            price.Instrument = parts[0];
            price.BidPx = bidPx;
            price.BidQty = bidQty;
            price.AskPx = askPx;
            price.AskQty = askQty;
            price.TradePx = tradePx;
            price.TradeQty = tradeQty;
            return price;
        }

        /// <summary>
        /// Serves a new provider as MarketProvider.rem on a tcp channel at port 8080.
        /// </summary>
        public static MarketProvider Serve()
        {
            BinaryServerFormatterSinkProvider formatter = new BinaryServerFormatterSinkProvider();
            formatter.TypeFilterLevel = TypeFilterLevel.Full;
            IDictionary properties = new Hashtable();
            properties["port"] = 8080;
            ChannelServices.RegisterChannel(new TcpChannel(properties, null, formatter), false);
            MarketProvider provider = new MarketProvider();
            RemotingServices.Marshal(provider, "MarketProvider.rem");
            return provider;
        }

        /// <summary>
        /// A null lease keeps the served provider alive for as long as the program runs.
        /// </summary>
        public override object InitializeLifetimeService()
        {
            return null;
        }

        public static void Main()
        {
            MarketProvider provider = Serve();
            Console.WriteLine("Serving tcp://localhost:8080/MarketProvider.rem. Type prices as: " + Usage);
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                RtdPrice price = Parse(line);
                if (price == null)
                {
                    Console.WriteLine("Expected: " + Usage);
                    continue;
                }
                Console.WriteLine("Pushed " + price.Instrument + " to " + provider.Push(price) + " handler(s)");
            }
        }
    }
}
