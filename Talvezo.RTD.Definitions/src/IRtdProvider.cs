/*
 * Contract for a price source: register or drop a handler per instrument, and send orders.
 */
namespace Talvezo.RTD.Definitions
{
	public interface IRtdProvider
	{
		void Subscribe(string instrument, IMarketHandler handler);

		void Unsubscribe(string instrument, IMarketHandler handler);

		void SendOrder(string account, string instrument, RtdOrderSide side, int quantity, decimal price, decimal price2, RtdOrderType orderType);
	}
}
