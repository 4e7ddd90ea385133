using System.ComponentModel;

namespace Talvezo.RTD.Definitions
{
	/// <summary>
	/// Type of order
	/// </summary>
	public enum RtdOrderType
	{
		/// <summary>
		/// None
		/// </summary>
		None = 0, 
		/// <summary>
		/// Market
		/// </summary>
		Market = 1, 
		/// <summary>
		/// Limit
		/// </summary>
		Limit = 2, 
		/// <summary>
		/// Stop
		/// </summary>
		Stop = 3, 
		/// <summary>
		/// StopLimit
		/// </summary>
		[Description("Stop Limit")]

		StopLimit = 4, 
	}
}
