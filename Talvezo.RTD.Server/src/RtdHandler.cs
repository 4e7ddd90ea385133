/*
 * Shares one provider subscription per instrument among any number of handler delegates. Connect
 * obtains a remoting proxy to IRtdProvider; all instruments are subscribed with a single
 * MarketHandler whose PriceUpdate feeds OnPriceUpdate. _priceMap keeps a merged latest price per
 * instrument so a new handler is sent a snapshot at once, and the first handler for an instrument
 * triggers the remote subscribe while the last one removed triggers the remote unsubscribe. _mutex
 * guards both maps; handlers for an update run on a copy of the list outside the lock. Subscribe,
 * UnSubscribe and UnsubscribeAll throw "Not Connected" while no proxy is held, so Connect must
 * come first.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Reflection;
using Talvezo.RTD.Definitions;

namespace Talvezo.RTD.Server
{
    [Serializable]
    public class RtdHandler
    {
        public event RtdPriceHandler PriceUpdate;
        /// <summary>
        /// Instrument to its handlers; keys are kept in step with _priceMap.
        /// </summary>
        protected Dictionary<string, List<RtdPriceHandler>> _subscriptionMap;
        protected Dictionary<string, RtdPrice> _priceMap;
        /// <summary>
        /// Remoting proxy; null means not connected.
        /// </summary>
        protected IRtdProvider _rtd;
        protected MarketHandler _marketHandler;
        protected object _mutex = new object();

        public RtdHandler()
        {
            _subscriptionMap = new Dictionary<string, List<RtdPriceHandler>>();
            _priceMap = new Dictionary<string, RtdPrice>();
            _marketHandler = new MarketHandler();
            _marketHandler.PriceUpdate += OnPriceUpdate;
            // Loads remoting settings from the assembly's own path with ".config" appended.
            RemotingConfiguration.Configure(System.Reflection.Assembly.GetExecutingAssembly().Location + ".config");
        }

        public virtual bool IsConnected
        {
            // Only checks that a proxy exists; Activator.GetObject creates one without contacting
            // the remote end.
            get { return !(_rtd == null); }
        }

        private void OnPriceUpdate(RtdPrice price)
        {
            List<RtdPriceHandler> list = null;

            lock (_mutex)
            {
                // Updates for instruments without a price entry are dropped entirely, including
                // the PriceUpdate event.
                if (!_priceMap.ContainsKey(price.Instrument))
                    return;

                RtdPrice storedPrice = _priceMap[price.Instrument];
                // The stored price accumulates the merge, while handlers below receive the
                // incoming update object.
                storedPrice.Merge(price);

                if (_subscriptionMap.ContainsKey(price.Instrument))
                    list = new List<RtdPriceHandler>(_subscriptionMap[price.Instrument]);
            }

            if (list != null)
                foreach (RtdPriceHandler handler in list)
                {
                    // One failing handler is logged and does not stop the rest.
                    try
                    {
                        handler(price);
                    }
                    catch (Exception e)
                    {
                        Logger.Current.Log("Exception in relaying Price Update", e);
                    }
                }

            // Raised after the per-instrument handlers, for any instrument that has a price entry.
            if (PriceUpdate != null)
                PriceUpdate(price);
        }

        public void Subscribe(string instrument, RtdPriceHandler handler)
        {
            if (!IsConnected)
                throw new Exception("Not Connected");


            List<RtdPriceHandler> list = null;
            RtdPrice price = null;
            lock (_mutex)
            {
                // The first subscriber for an instrument creates its entries and subscribes
                // remotely; later ones reuse them.
                if (!_subscriptionMap.ContainsKey(instrument))
                {   // if not subscribed, subscribe to rtd server
                    list = new List<RtdPriceHandler>();
                    _subscriptionMap[instrument] = list;
                    price = new RtdPrice();
                    price.Instrument = instrument;
                    _priceMap[instrument] = price;
                    try
                    {
                        Subscribe(instrument);
                    }
                    catch
                    {
                        // unable to subscribe, therefore roll back
                        _subscriptionMap.Remove(instrument);
                        // If the remote subscribe fails, both entries are removed so a later
                        // attempt starts fresh.
                        _priceMap.Remove(instrument);
                        throw;
                    }
                }
                else
                {   // else, already subscribed
                    list = _subscriptionMap[instrument];
                    price = _priceMap[instrument];
                }
                // A handler already in the list is ignored; a new one is called at once with the
                // stored price while _mutex is still held.
                if (list != null && !list.Contains(handler))
                {   // subscribe this handler
                    // add handler to list
                    list.Add(handler);
                    // send last price update to handler
                    handler(price);
                }
            }
        }

        protected void Subscribe(string instrument)
        {
            // Every instrument shares _marketHandler, so all updates come back through
            // OnPriceUpdate.
            _rtd.Subscribe(instrument, _marketHandler);
        }

        protected void Unsubscribe(string instrument)
        {
            _rtd.Unsubscribe(instrument, _marketHandler);
        }

        public void UnSubscribe(string instrument, RtdPriceHandler handler)
        {
            if (!IsConnected)
                throw new Exception("Not Connected");

            lock (_mutex)
            {
                if (_subscriptionMap.ContainsKey(instrument))
                {   // if subscribed
                    List<RtdPriceHandler> list = _subscriptionMap[instrument];
                    list.Remove(handler);
                    // The remote subscription is dropped only when the last handler leaves.
                    if (list.Count == 0)
                    {   // remove entry from all maps
                        Unsubscribe(instrument);
                        _subscriptionMap.Remove(instrument);
                        _priceMap.Remove(instrument);
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the per-handler path, this removes every instrument at once.
        /// </summary>
        public virtual void UnsubscribeAll()
        {
            if (!IsConnected)
                throw new Exception("Not Connected");

            lock (_mutex)
            {
                // Only remote calls happen inside the loop; the maps are cleared after it ends.
                foreach (string instrument in _subscriptionMap.Keys)
                {
                    Unsubscribe(instrument);
                }
                _subscriptionMap.Clear();
                _priceMap.Clear();
            }
        }

        public virtual void SendOrder(string account, string instrument, string side, string orderType, decimal price)
        {
        }

        public void SendOrder(RtdOrder order)
        {
            try
            {
                // Limit sends LimitPrice as px; Stop sends StopPrice; StopLimit sends StopPrice
                // plus LimitPrice as stopLimitPx, e.g. stop 101.5 and limit 102 give px 101.5 and
                // stopLimitPx 102; any other type sends both as 0.
                decimal px = 0.0m;
                decimal stopLimitPx = 0.0m;
                if (order.OrderType == RtdOrderType.Limit)
                {
                    px = order.LimitPrice;
                }
                else if (order.OrderType == RtdOrderType.Stop || order.OrderType == RtdOrderType.StopLimit)
                {
                    px = order.StopPrice;
                    if (order.OrderType == RtdOrderType.StopLimit)
                        stopLimitPx = order.LimitPrice;
                }
                _rtd.SendOrder(order.Account, order.Instrument, order.Side, order.Quantity, px, stopLimitPx, order.OrderType);
            }
            catch (Exception e)
            {
                Logger.Current.Log("RtdHandler. Error in Send Order. " + order.ToString(), e);
                // Rethrown so ConnectData shows the message in the cell.
                throw;
            }
        }


        public void Connect()
        {
            try
            {
                // On failure the error is logged and _rtd keeps its earlier value.
                _rtd = (IRtdProvider)Activator.GetObject(typeof(Talvezo.RTD.Definitions.IRtdProvider), "tcp://localhost:8080/MarketProvider.rem");
            }
            catch (Exception ex)
            {
                Logger.Current.Log("RtdHandler. Error in connect.", ex);
            }
        }

        public void Disconnect()
        {
            try
            {
                // Throws "Not Connected" when no proxy is held; that is logged and the maps are
                // cleared anyway.
                UnsubscribeAll();
            }
            catch (Exception ex)
            {
                Logger.Current.Log("RtdHandler. Error in disconnect.", ex);
            }
            lock (_mutex)
            {
                _subscriptionMap.Clear();
                _priceMap.Clear();
            }
            // After this, Subscribe and UnSubscribe throw until Connect runs again.
            _rtd = null;
        }
    }
}
