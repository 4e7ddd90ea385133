/*
 * Turns the positional strings of an order request into account, side, order type, quantity and
 * prices. Each value is checked, and a bad one throws an Exception whose message names the value
 * or repeats the usage text. The constructor runs the extractors in a fixed order, and the price
 * step must come after the order type is parsed because it branches on that value. This class
 * reads only indices 2 to 7; indices 0 and 1 are not read here.
 */
using System;
using System.Linq;
using System.Text;
using Talvezo.RTD.Definitions;

namespace Talvezo.RTD.Server
{
    public class RtdOrder : RtdData
    {
        protected int _quantity;
        protected decimal _limitPrice;
        protected decimal _stopPrice;
        protected RtdOrderSide _side;
        protected string _account = string.Empty;
        /// <summary>
        /// The default of Limit is never what a built order ends up with, because ExtractOrderType
        /// either replaces it or throws, and it runs before anything reads this field.
        /// </summary>
        protected RtdOrderType _orderType = RtdOrderType.Limit;
        /// <summary>
        /// Do not reorder these calls: ExtractLimitAndStopPrice reads _orderType, which
        /// ExtractOrderType sets. The first failing step throws, so no later field is filled.
        /// </summary>
        public RtdOrder(int topicId, ref System.Array strings) : base(topicId, ref strings)
        {
            ExtractAccount(ref strings);
            ExtractSide(ref strings);
            ExtractOrderType(ref strings);
            ExtractQuantity(ref strings);
            ExtractLimitAndStopPrice(ref strings);
        }
        public override string GetValidRequestHint()
        {
            return GetValidRequest();
        }

        public static string GetValidRequest()
        {
            return "=RTD( \"Zalveren\",,\"Order\", \"exchange/contract_name/contract_date\", \"account\", \"side\", \"order type\", \"quantity\", \"limit/stop price[optional]\", \"limit price[for stop limit orders]\")";
        }

        protected virtual void ExtractAccount(ref System.Array strings)
        {
            // The account sits at index 2, so the array needs at least three elements; a
            // two-element array throws here before anything is read.
            if (strings.Length < 3)
            {
                throw new Exception("Invalid request. Account not supplied. " + RtdOrder.GetValidRequest());
            }

            _account = strings.GetValue(2).ToString();
        }

        protected virtual void ExtractSide(ref System.Array strings)
        {
            if (strings.Length < 4)
            {
                throw new Exception("Invalid request. Side not supplied. Valid Request[ " + RtdOrder.GetValidRequest() + " ]");
            }

            try
            {
                // Parsing ignores case, so "buy" and "BUY" give the same member.
                _side = (RtdOrderSide)Enum.Parse(typeof(RtdOrderSide), strings.GetValue(3).ToString(), true);
                // None is rejected by throwing an empty exception on purpose. The catch below
                // swaps it for the same message an unparsable string gets, which lists the allowed
                // names without None.
                if (_side == RtdOrderSide.None)
                {
                    throw new Exception("");
                }
            }
            catch(Exception)
            {
                throw new Exception("Invalid Side[ " + strings.GetValue(3) +
                    " ]. " + DataUtilities.GetValidValuesHint(typeof(RtdOrderSide)));
            }
        }

        protected virtual void ExtractOrderType(ref System.Array strings)
        {
            if (strings.Length < 5)
            {
                throw new Exception("Invalid request. Order Type not supplied. Valid Request[ " + RtdOrder.GetValidRequest() + " ]");
            }

            try
            {
                // Works the same way as the side check: case is ignored, and None or an unknown
                // name both end in the catch with the list of valid types.
                _orderType = (RtdOrderType)Enum.Parse(typeof(RtdOrderType), strings.GetValue(4).ToString(), true);
                if (_orderType == RtdOrderType.None)
                {
                    throw new Exception("");
                }
            }
            catch (Exception)
            {
                throw new Exception("Invalid Order Type[ " + strings.GetValue(4) +
                    " ]. " + DataUtilities.GetValidValuesHint(typeof(RtdOrderType)));
            }
        }

        protected virtual void ExtractQuantity(ref System.Array strings)
        {
            if (strings.Length < 6)
            {
                throw new Exception("Invalid request. Quantity not supplied. Valid Request[ " + RtdOrder.GetValidRequest() + " ]");
            }
            // TryParse writes straight into the field and sets it to 0 on failure, just before the
            // throw.
            if (!Int32.TryParse(strings.GetValue(5).ToString(), out _quantity))
            {
                throw new Exception("Invalid Quantity[ " + strings.GetValue(5).ToString() + " ]");
            }            
        }

        protected virtual void ExtractLimitAndStopPrice(ref System.Array strings)
        {
            // A market order needs no price, so both prices keep their default of 0 and the array
            // may end at index 5.
            if(_orderType == RtdOrderType.Market)
            {
                return;
            }

            if(_orderType == RtdOrderType.Limit)
            {
                if (strings.Length < 7)
                {
                    throw new Exception("Invalid request. Limit price not supplied. Valid Request[ "
                        + RtdOrder.GetValidRequest() + " ]");
                }
                // A limit order reads its price from index 6 and leaves the stop price at 0; a
                // stop order below does the reverse.
                if(!Decimal.TryParse(strings.GetValue(6).ToString(), out _limitPrice))
                {
                    throw new Exception("Invalid Limit price[ " + strings.GetValue(6).ToString() + " ]");
                }
            }
            else if(_orderType == RtdOrderType.Stop)
            {
                if (strings.Length < 7)
                {
                    throw new Exception("Invalid request. Stop price not supplied. Valid Request[ "
                        + RtdOrder.GetValidRequest() + " ]");
                }

                if (!Decimal.TryParse(strings.GetValue(6).ToString(), out _stopPrice))
                {
                    throw new Exception("Invalid Stop price[ " + strings.GetValue(6).ToString() + " ]");
                }
            }
            else if(_orderType == RtdOrderType.StopLimit)
            {
                // A stop-limit order needs eight elements: the stop price at index 6 and the limit
                // price at index 7. For example, "105.5" then "105" gives a stop of 105.5 and a
                // limit of 105. Any order type not handled in this method leaves both prices at 0.
                if (strings.Length < 8)
                {
                    throw new Exception("Invalid request. Limit and/or Stop Price not supplied. Valid Request[ "
                        + RtdOrder.GetValidRequest() + " ]");
                }

                if (!Decimal.TryParse(strings.GetValue(6).ToString(), out _stopPrice))
                {
                    throw new Exception("Invalid Price[ " + strings.GetValue(6).ToString() + " ]");
                }

                if (!Decimal.TryParse(strings.GetValue(7).ToString(), out _limitPrice))
                {
                    throw new Exception("Invalid Price[ " + strings.GetValue(7).ToString() + " ]");
                }
            }
        }

        public override object Data
        {
            get
            {
                // Always null; the parsed values are read through the typed properties below.
                return null;
            }
        }

        public string Account
        {
            get { return _account; }
        }

        public Int32 Quantity
        {
            get { return _quantity; }
        }

        public Decimal LimitPrice
        {
            get { return _limitPrice; }
        }

        public Decimal StopPrice
        {
            get { return _stopPrice; }
        }

        public RtdOrderType OrderType
        {
            get { return _orderType; }
        }

        public RtdOrderSide Side
        {
            get { return _side; }
        }

        public override string ToString()
        {
            // Builds a one-line description that starts with the base class text. A price that was
            // never supplied prints as 0.
            StringBuilder sb = new StringBuilder();
            sb.Append("RtdOrder ");
            sb.Append(base.ToString());
            sb.Append(" Account[ " + Account + " ]");
            sb.Append(" Side[ " + Side.ToString() + " ]");
            sb.Append(" OrderType[ " + OrderType.ToString() + " ]");
            sb.Append(" Quatity[ " + Quantity.ToString() + " ]");
            sb.Append(" Limit Price[ " + LimitPrice.ToString() + " ]");
            sb.Append(" Stop Price[ " + StopPrice.ToString() + " ]");
            return sb.ToString();
        }
    }
}
