/*
 * Serializable snapshot of an instrument's bid, ask and last trade, each price paired with a
 * quantity; Merge copies one snapshot's market values onto another.
 */
using System;

namespace Talvezo.RTD.Definitions
{
	/// <summary>
	/// Price
	/// </summary>
	[Serializable]
	public class RtdPrice
	{
		/// <summary>
		/// These fields back virtual properties, and Merge reads and writes through the properties,
		/// so overrides of them take effect.
		/// </summary>
		private decimal _bidPx;

		private decimal _askPx;

		private int _bidQty;

		private int _askQty;

		private decimal _tradePx;

		private int _tradeQty;

		private string _instrument;

		/// <summary>
		/// Instrument
		/// </summary>
		public virtual string Instrument
		{
			set { _instrument = value; }
			get { return _instrument; }
		}

		/// <summary>
		/// BidPx
		/// </summary>
		public virtual decimal BidPx
		{
			set { _bidPx = value; }
			get { return _bidPx; }
		}

		/// <summary>
		/// AskPx
		/// </summary>
		public virtual decimal AskPx
		{
			set { _askPx = value; }
			get { return _askPx; }
		}

		/// <summary>
		/// BidQty
		/// </summary>
		public virtual int BidQty
		{
			set { _bidQty = value; }
			get { return _bidQty; }
		}

		/// <summary>
		/// AskQty
		/// </summary>
		public virtual int AskQty
		{
			set { _askQty = value; }
			get { return _askQty; }
		}

		/// <summary>
		/// TradePx
		/// </summary>
		public virtual decimal TradePx
		{
			set { _tradePx = value; }
			get { return _tradePx; }
		}

		/// <summary>
		/// TradeQty
		/// </summary>
		public virtual int TradeQty
		{
			set { _tradeQty = value; }
			get { return _tradeQty; }
		}

		/// <summary>
		/// The parameterless constructor leaves prices and quantities at zero and Instrument null.
		/// </summary>
		public RtdPrice()
		{
		}

		/// <summary>
		/// Overwrites all six price and quantity values with the argument's but leaves Instrument
		/// unchanged, so the target keeps its own instrument; a null argument throws
		/// NullReferenceException.
		/// </summary>
		public void Merge(RtdPrice price)
		{
			BidPx = price.BidPx;
			AskPx = price.AskPx;
			TradePx = price.TradePx;
			BidQty = price.BidQty;
			AskQty = price.AskQty;
			TradeQty = price.TradeQty;
		}
	}
}
