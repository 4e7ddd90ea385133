/*
 * Exposes an Excel real-time data server over COM: Excel calls ServerStart with its callback, then
 * ConnectData once per topic, and ConnectData routes the request strings either to a market
 * subscription or to an order send through the shared RtdHandler. Market topics become RtdMarket
 * objects kept in a topic map; when their value changes, they add themselves to a changed set.
 * Price updates arriving on the feed's thread are posted to the thread that created a hidden
 * Control, where Notify calls UpdateNotify. Excel then calls RefreshData, which drains the changed
 * set. The changed set is shared between the feed thread and Excel's calls and is guarded by
 * _changedMutex; subscriptions need ServerStart's Connect to have set up the provider first.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Talvezo.RTD.Definitions;
using Excel;

namespace Talvezo.RTD.Server
{
    /// <summary>
    /// The ProgId is the server name Excel uses as the first argument of an RTD formula.
    /// </summary>
    [ComVisible(true)]
    [ProgId("Zalveren")]
    [ClassInterface(ClassInterfaceType.AutoDual)]
    public class RTDServer : Excel.IRtdServer
    {
        protected RtdHandler _rtdHandler;
        /// <summary>
        /// Excel's callback, stored by ServerStart and used by Notify and ServerTerminate.
        /// </summary>
        protected Excel.IRTDUpdateEvent _updateEvent;
        /// <summary>
        /// Hidden window created on the constructing thread, used only to post Notify back to that
        /// thread.
        /// </summary>
        protected Control _control;

        [ComRegisterFunction]
        public static void RegisterFunction(Type type)
        {
            // Adds a Programmable key under the class's CLSID and points the InprocServer32
            // default value at mscoree.dll in the system directory; OpenSubKey is opened for
            // writing and relies on the InprocServer32 key already existing from COM registration.
            Registry.ClassesRoot.CreateSubKey(GetSubKeyName(type, "Programmable")).Close();
            RegistryKey key = Registry.ClassesRoot.OpenSubKey(GetSubKeyName(type, "InprocServer32"), true);
            key.SetValue("", Environment.SystemDirectory + @"\mscoree.dll", RegistryValueKind.String);
            key.Close();
        }

        [ComUnregisterFunction]
        public static void UnregisterFunction(Type t)
        {
            // Passing false means a missing key is not an error.
            Registry.ClassesRoot.DeleteSubKey(GetSubKeyName(t, "Programmable"), false);
        }

        /// <summary>
        /// Builds a path such as CLSID\{GUID in upper case}\InprocServer32 under HKEY_CLASSES_ROOT.
        /// </summary>
        private static string GetSubKeyName(Type type, string subKeyName)
        {
            System.Text.StringBuilder s = new System.Text.StringBuilder();
            s.Append(@"CLSID\{");
            s.Append(type.GUID.ToString().ToUpper());
            s.Append(@"}\");
            s.Append(subKeyName);
            return s.ToString();
        }

        protected Control _ThreadControl
        {
            get
            {
                if (_control == null)
                {
                    _control = new Control();
                    // Reading Handle forces the window to be created now, binding the control to
                    // the current thread so InvokeRequired and BeginInvoke have a target thread.
                    IntPtr h = _control.Handle;
                }
                return _control;
            }
        }

        /// <summary>
        /// Maps an Excel topic id to the market data registered for it; PrepareForSubscribe
        /// appends, so repeated calls for one topic give several entries, all released together by
        /// Unsubscribe.
        /// </summary>
        protected Dictionary<int, List<RtdData>> _topicToRtdDataMap = new Dictionary<int, List<RtdData>>();
        /// <summary>
        /// Items changed since the last RefreshData, each at most once.
        /// </summary>
        protected List<RtdData> _changedSet = new List<RtdData>();
        protected object _changedMutex = new object();

        public RTDServer()
        {
            // Creates the control on the thread constructing the server before any price update
            // can arrive.
            IntPtr h = _ThreadControl.Handle;
            _rtdHandler = new RtdHandler();
            _rtdHandler.PriceUpdate += _rtdHandler_PriceUpdate;
            // Dependencies that the host cannot find are looked up beside this assembly.
            AppDomain.CurrentDomain.AssemblyResolve += new ResolveEventHandler(CurrentDomain_AssemblyResolve);
            // A server created after an earlier one's ServerTerminate starts the stopped log writer again.
            Logger.Current.Start();
            Logger.Current.Log("Zalveren RTD Server Started");
        }

        private static System.Reflection.Assembly CurrentDomain_AssemblyResolve(object sender, ResolveEventArgs args)
        {

            string assemblyFolder = System.IO.Path.GetDirectoryName(System.Reflection.Assembly.GetExecutingAssembly().Location);

            // The requested name is a display name such as "Name, Version=..., Culture=...,
            // PublicKeyToken=..."; only the part before the first comma is kept and ".dll" is
            // appended.
            string refName = args.Name.Split(',')[0] + ".dll";

            string fullPath = System.IO.Path.Combine(assemblyFolder, refName);

            // An assembly that is not in this folder is left to the runtime, e.g. satellite resources.
            System.Reflection.Assembly result = System.IO.File.Exists(fullPath) ? System.Reflection.Assembly.LoadFrom(fullPath) : null;

            Logger.Current.Log("Assembly Resolution status. Name[ " + refName + " ] Looking in dir[ " + assemblyFolder + " ] Loaded[ " + (result != null).ToString() + " ]");

            return result;
        }

        protected void _rtdHandler_PriceUpdate(RtdPrice price)
        {
            // Only calls made off the control's thread post Notify asynchronously; a call already
            // on that thread does nothing.
            if (_ThreadControl.InvokeRequired)
            {
                _ThreadControl.BeginInvoke(new MethodInvoker(Notify));
            }
        }


        protected void Notify()
        {
            // Excel is told to refresh only when some topic changed; it answers by calling
            // RefreshData.
            if (_changedSet.Count > 0)
            {
                _updateEvent.UpdateNotify();
            }
        }

        protected virtual RtdMarket ProcessMarketRequest(int topicId, ref Array strings)
        {
            RtdMarket data = new RtdMarket(topicId, ref strings);
            // PrepareForSubscribe must come first because Subscribe immediately hands the handler
            // the last stored price, and a value differing from 0 fires DataChanged, which only
            // reaches the changed set once it is assigned.
            PrepareForSubscribe(data);
            Subscribe(data);
            return data;
        }

        protected virtual RtdOrder ProcessOrderRequest(int topicId, ref Array strings)
        {
            // Order topics are not put in the topic map, so they never update later and their
            // DisconnectData only logs.
            RtdOrder order = new RtdOrder(topicId, ref strings);
            Logger.Current.Log("Sending Order Request. " + order.ToString());
            _rtdHandler.SendOrder(order);
            return order;
        }

        protected virtual RtdData ProcessRequest(int topicId, ref Array strings)
        {
            // The first request string picks the handler, matched case-insensitively.
            RtdRequestType requestType = GetRequestType(ref strings);

            switch (requestType)
            {
                case RtdRequestType.Market:
                    return ProcessMarketRequest(topicId, ref strings);
                case RtdRequestType.Order:
                    return ProcessOrderRequest(topicId, ref strings);
                default:
                    // Reached when Enum.Parse accepts a number string that is not one of the
                    // handled members.
                    throw new Exception("RtdRequestType Handler not defined. RtdRequestType[ " + requestType.ToString() + " ]");
            }
        }


        protected virtual RtdRequestType GetRequestType(ref Array strings)
        {
            try
            {
                return (RtdRequestType)Enum.Parse(typeof(RtdRequestType), strings.GetValue(0).ToString(), true);
            }
            catch (Exception e)
            {
                // The original parse error is logged, and a new exception carrying the list of
                // valid values is thrown, so ConnectData can show that message in the cell.
                string msg = "Invalid Request Type[ " + strings.GetValue(0).ToString() + " ] " + DataUtilities.GetValidValuesHint(typeof(RtdRequestType));
                Logger.Current.Log(msg, e);
                throw new Exception(msg);
            }
        }

        protected virtual void LogNewRequest(int topicId, ref Array strings)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            sb.Append("New Request TopicID[ " + topicId.ToString() + " ]");
            for (int i = 0; i < strings.Length; i++)
            {
                // Arguments are numbered from 1, e.g. " 1[ Market ] 2[ ... ]".
                sb.Append(" " + (i + 1).ToString() + "[ " + strings.GetValue(i).ToString() + " ]");
            }
            Logger.Current.Log(sb.ToString());
        }

        public object ConnectData(int TopicID, ref Array Strings, ref bool GetNewValues)
        {
            // Tells Excel to use the value returned now.
            GetNewValues = true;
            try
            {
                LogNewRequest(TopicID, ref Strings);
                return ProcessRequest(TopicID, ref Strings).Data;
            }
            catch (Exception e)
            {
                Logger.Current.Log("Error in ConnectData.", e);
                // Errors are not thrown back through COM; the message becomes the cell's value.
                return e.Message;
            }
        }

        public void DisconnectData(int TopicID)
        {
            try
            {
                Logger.Current.Log("Disconnect Topic[ " + TopicID.ToString() + " ]");
                // Any failure is logged and swallowed so Excel's disconnect always completes.
                Unsubscribe(TopicID);
            }
            catch (Exception e)
            {
                Logger.Current.Log("Error in DisconnetData TopicID[ " + TopicID.ToString() + " ]", e);
            }
        }


        public int Heartbeat()
        {
            // A value of 1 reports the server as alive.
            return 1;
        }

        public Array RefreshData(ref int TopicCount)
        {
            // Builds a 2 by N array: row 0 holds topic ids and row 1 the current values; e.g.
            // topics 3 and 7 changed give TopicCount 2 and columns (3, value of 3) and (7, value
            // of 7).
            object[,] Result = null;
            lock (_changedMutex)
            {
                TopicCount = this._changedSet.Count;
                Result = new object[2, _changedSet.Count];
                int j = 0;
                foreach (RtdData data in _changedSet)
                {
                    Result[0, j] = data.TopicId;
                    Result[1, j] = data.Data;
                    j++;
                }
                // Clearing under the same lock means an update added during the copy waits for the
                // next refresh instead of being lost.
                _changedSet.Clear();
            }
            return Result;
        }

        public int ServerStart(IRTDUpdateEvent CallbackObject)
        {
            try
            {
                Logger.Current.Log("Server Start");
                // Returns 1 unless Connect or the assignment throws, in which case it returns -1.
                _rtdHandler.Connect();
                _updateEvent = CallbackObject;
            }
            catch (Exception e)
            {
                Logger.Current.Log("Error in ServerStart" + e);
                return -1;
            }
            return 1;
        }

        public void ServerTerminate()
        {
            try
            {
                Logger.Current.Log("Server Terminate");
                // Unsubscribes from the provider before releasing Excel's callback, then pauses
                // briefly before stopping the log writer.
                _rtdHandler.Disconnect();
                _updateEvent.Disconnect();
                System.Threading.Thread.Sleep(100);
                try
                {
                    Logger.Current.Stop();
                }
                catch { }
            }
            catch (Exception e)
            {
                Logger.Current.Log("Error in ServerTerminate" + e);
            }
            finally
            {
                // The log writer is stopped whether or not the earlier steps throw.
                Logger.Current.Stop();
            }
        }

        protected void Subscribe(RtdMarket data)
        {
            // Passes the RtdMarket's own delegate so the same instance can later be matched and
            // removed by UnSubscribe.
            _rtdHandler.Subscribe(data.Instrument, data.Handler);
            Logger.Current.Log("Subscribed " + data.ToString());
        }

        protected void OnRTDDataChanged(RtdData data)
        {
            // Runs on the thread delivering prices, so it takes the lock shared with RefreshData.
            lock (_changedMutex)
            {
                // A topic that changes several times between refreshes is listed once, and Excel
                // reads its latest Data.
                if (!_changedSet.Contains(data))
                    _changedSet.Add(data);
            }
        }

        // prepare subscribe by assigning an OnChangedData to RtdData. This function is to be called before Subscribe
        public void PrepareForSubscribe(RtdMarket data)
        {
            data.DataChanged = OnRTDDataChanged;
            // Creates the topic's list on first use.
            if (!_topicToRtdDataMap.ContainsKey(data.TopicId))
            {
                _topicToRtdDataMap[data.TopicId] = new List<RtdData>();
            }
            _topicToRtdDataMap[data.TopicId].Add(data);
        }

        public void Unsubscribe(int topicId)
        {
            if (_topicToRtdDataMap.ContainsKey(topicId))
            {
                foreach (RtdData data in _topicToRtdDataMap[topicId])
                {
                    // Clearing DataChanged first stops late price updates from adding this item to
                    // the changed set.
                    data.DataChanged = null;
                    if (data is RtdMarket)
                        _rtdHandler.UnSubscribe(data.Instrument, (data as RtdMarket).Handler);
                }
                _topicToRtdDataMap.Remove(topicId);
            }
            // Logged even for topic ids with no entry, such as order topics.
            Logger.Current.Log("Unsubscribed Topic[ " + topicId.ToString() + " ]");
        }
    }
}
