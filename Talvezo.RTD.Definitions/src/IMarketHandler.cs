/*
 * Contract for receiving a price and raising it to event subscribers.
 */
namespace Talvezo.RTD.Definitions
{
	public interface IMarketHandler
	{
		event RtdPriceHandler PriceUpdate;
		void OnPriceUpdate(RtdPrice price);
	}
}
