namespace Talvezo.RTD.Definitions
{
	/// <summary>
	/// Delegate
	/// </summary>
	public delegate void RtdPriceHandler(RtdPrice price);
}
