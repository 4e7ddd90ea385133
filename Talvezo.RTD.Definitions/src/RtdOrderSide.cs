namespace Talvezo.RTD.Definitions
{
	/// <summary>
	/// Buy or Sell
	/// </summary>
	public enum RtdOrderSide
	{
		/// <summary>
		/// None
		/// </summary>
		None = 0, 
		/// <summary>
		/// Buy
		/// </summary>
		Buy = 1, 
		/// <summary>
		/// Sell
		/// </summary>
		Sell = 2, 
	}
}
