using System;
using System.Runtime.InteropServices;

namespace Talvezo.RTD.Definitions
{
	[ComVisible(true)]
	public class MarketHandler : MarshalByRefObject, IMarketHandler
	{
		private RtdPriceHandler _priceUpdateEvent;

		public event RtdPriceHandler PriceUpdate
		{
			add
			{
				RtdPriceHandler oldvalue;
				RtdPriceHandler newvalue = _priceUpdateEvent;
				// Lock-free add: retries until no other thread replaced the delegate between the
				// read and the swap, so concurrent subscriptions are never lost.
				do
				{
					oldvalue = newvalue;
					RtdPriceHandler value2 = (RtdPriceHandler)Delegate.Combine(oldvalue, value);
					newvalue = System.Threading.Interlocked.CompareExchange(ref _priceUpdateEvent, value2, oldvalue);
				}
				while (newvalue != oldvalue);
			}
			remove
			{
				RtdPriceHandler oldvalue;
				RtdPriceHandler newvalue = _priceUpdateEvent;
				do
				{
					oldvalue = newvalue;
					RtdPriceHandler value2 = (RtdPriceHandler)Delegate.Remove(oldvalue, value);
					newvalue = System.Threading.Interlocked.CompareExchange(ref _priceUpdateEvent, value2, oldvalue);
				}
				while (newvalue != oldvalue);
			}
		}

		/// <summary>
		/// Subscribers run synchronously in order, and an exception from one stops the rest.
		/// </summary>
		public void OnPriceUpdate(RtdPrice price)
		{
			RtdPriceHandler priceUpdateEvent = _priceUpdateEvent;
			if (priceUpdateEvent != null)
				priceUpdateEvent(price);
		}

		/// <summary>
		/// A null lease keeps this remoted object alive while other processes hold proxies.
		/// </summary>
		public override object InitializeLifetimeService()
		{
			return null;
		}
	}
}
