namespace Talvezo.RTD.Definitions
{
	/// <summary>
	/// Field set
	/// </summary>
	public enum RtdPriceField
	{
		/// <summary>
		/// Bid Price
		/// </summary>
		BidPx = 0, 
		/// <summary>
		/// Bid Qty
		/// </summary>
		BidQty = 1, 
		/// <summary>
		/// Ask Price
		/// </summary>
		AskPx = 2, 
		/// <summary>
		/// Ask Qty
		/// </summary>
		AskQty = 3, 
		/// <summary>
		/// TradePrice
		/// </summary>
		TradePx = 4, 
		/// <summary>
		/// Trade Qty
		/// </summary>
		TradeQty = 5, 
	}
}
