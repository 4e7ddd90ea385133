/*
 * Models one Excel topic: RtdData parses the instrument from the second request string and holds
 * the topic id and a change callback, and RtdMarket adds a price field from the third string and a
 * decimal value. The base constructor runs first, so instrument parsing precedes price-field
 * parsing, and either can throw with a hint naming the valid formula. RtdMarket's handler delegate
 * receives price updates and copies the chosen field into Value. The setter raises DataChanged
 * only when the value actually changes, which is how the server learns what to send in
 * RefreshData.
 */
using System;
using System.Text;
using Talvezo.RTD.Definitions;

namespace Talvezo.RTD.Server
{
    public abstract class RtdData
    {
        public delegate void OnDataChangedHandler(RtdData data);

        /// <summary>
        /// ExtractInstrument can call the abstract GetValidRequestHint before a derived constructor
        /// body runs, so overrides must not rely on fields the derived constructor sets.
        /// </summary>
        public RtdData(int topicId, ref Array strings)
        {
            _topicId = topicId;
            ExtractInstrument(ref strings);
        }

        /// <summary>
        /// The value handed back to Excel for this topic.
        /// </summary>
        public abstract object Data { get;}

        protected int _topicId;
        protected string _instrument;
        /// <summary>
        /// Assigned by the server before subscribing and cleared on unsubscribe; null means changes
        /// are not reported.
        /// </summary>
        protected OnDataChangedHandler _dataChanged;

        public OnDataChangedHandler DataChanged
        {
            get { return _dataChanged; }
            set { _dataChanged = value; }
        }

        public int TopicId
        {
            get { return _topicId; }
            set { _topicId = value; }
        }

        public string Instrument
        {
            get { return _instrument; }
            set { _instrument = value; }
        }

        public abstract string GetValidRequestHint();

        protected void ExtractInstrument(ref Array strings)
        {
            // Index 0 is the request type and index 1 the instrument, so fewer than two strings
            // means no instrument.
            if (strings.Length < 2)
                throw new Exception("Invalid request. Instrument not supplied. Valid Request[ " + GetValidRequestHint() + " ]");
            // The cast throws if Excel passed a non-string argument.
            _instrument = (string)strings.GetValue(1);
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append(" TopicID[ " + TopicId.ToString() + " ]");
            builder.Append(" Instrument[ " + Instrument + " ]");
            return builder.ToString();
        }
    }

    /// <summary>
    /// One cell showing a single price field of one instrument, e.g.
    /// =RTD("Zalveren",,"Market","exch/contract/date","BidPx").
    /// </summary>
    public class RtdMarket : RtdData
    {
        protected RtdPriceField _priceField;
        protected RtdPriceHandler _handler;
        /// <summary>
        /// Starts at zero, so ConnectData returns 0 until the first differing price arrives.
        /// </summary>
        protected decimal _value = 0.0m;

        public RtdMarket(int topicId, ref Array strings)
            : base(topicId, ref strings)
        {
            ExtractPriceField(ref strings);
            // One delegate instance per topic, so RtdHandler's Contains and Remove match it on
            // subscribe and unsubscribe.
            _handler = new RtdPriceHandler(OnPriceUpdate);
        }


        public override string GetValidRequestHint()
        {
            return GetValidRequest();
        }

        public static string GetValidRequest()
        {
            return "=RTD( \"Zalveren\",,\"Market\", \"exchange/contract_name/contract_date\", \"PriceField\" )";
        }

        protected void ExtractPriceField(ref Array strings)
        {
            // The price field is at index 2, so at least three strings are needed.
            if (strings.Length < 3)
                throw new Exception("Invalid request. Price Field not supplied. Valid Request[ " + GetValidRequestHint() + " ]");
            try
            {
                // Case-insensitive, e.g. "bidpx" parses to BidPx.
                _priceField = (RtdPriceField)Enum.Parse(typeof(RtdPriceField), (string)strings.GetValue(2), true);
            }
            catch
            {
                // The parse error is replaced by a message listing the valid field names.
                throw new Exception("Invalid Price Field[ " + strings.GetValue(2).ToString() + " ] " + DataUtilities.GetValidValuesHint(typeof(RtdPriceField)));
            }
        }

        public RtdPriceField PriceField { get { return _priceField; } set { _priceField = value; } }

        public RtdPriceHandler Handler { get { return _handler; } }
        public override object Data
        {
            get { return _value; }
        }

        public decimal Value
        {
            get { return _value; }
            set
            {
                // An equal value raises nothing, so repeated identical prices add no refresh work.
                if (_value != value)
                {
                    _value = value;
                    if (DataChanged != null)
                        DataChanged(this);
                }
            }
        }

        protected void OnPriceUpdate(RtdPrice price)
        {
            // The update carries every field; only the configured one is copied, quantities
            // included, into the decimal value, and an unhandled field leaves the value unchanged.
            switch (PriceField)
            {
                case RtdPriceField.AskPx:
                    Value = price.AskPx;
                    break;
                case RtdPriceField.AskQty:
                    Value = price.AskQty;
                    break;
                case RtdPriceField.BidPx:
                    Value = price.BidPx;
                    break;
                case RtdPriceField.BidQty:
                    Value = price.BidQty;
                    break;
                case RtdPriceField.TradePx:
                    Value = price.TradePx;
                    break;
                case RtdPriceField.TradeQty:
                    Value = price.TradeQty;
                    break;
                default:
                    break;
            }
        }

        public override string ToString()
        {
            StringBuilder builder = new StringBuilder();
            builder.Append("RtdMarket ");
            builder.Append(base.ToString());
            builder.Append(" PriceField[ " + PriceField.ToString() + " ]");
            builder.Append(" Data[ " + Data.ToString() + " ]");
            return builder.ToString();
        }
    }
}
