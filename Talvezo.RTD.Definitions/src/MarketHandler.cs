/*
 * Remotable price handler; OnPriceUpdate forwards each price to PriceUpdate subscribers, if any.
 */
using System;
using System.Runtime.InteropServices;

namespace Talvezo.RTD.Definitions
{
	[ComVisible(true)]
	public class MarketHandler : MarshalByRefObject, IMarketHandler
	{
		public event RtdPriceHandler PriceUpdate;

		public void OnPriceUpdate(RtdPrice price)
		{
			// Copying the delegate first keeps the null check and the call consistent.
			RtdPriceHandler priceUpdate = PriceUpdate;
			if (priceUpdate != null)
				priceUpdate(price);
		}

		public override object InitializeLifetimeService()
		{
			// A null lease keeps the remoted object alive indefinitely.
			return null;
		}
	}
}
