namespace Talvezo.RTD.Definitions
{
	/// <summary>
	/// Request type
	/// </summary>
	public enum RtdRequestType
	{
		/// <summary>
		/// Market Data
		/// </summary>
		Market, 
		/// <summary>
		/// Order Entry
		/// </summary>
		Order, 
	}
}
