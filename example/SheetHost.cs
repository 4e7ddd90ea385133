// Plays the spreadsheet's part for RTDServer: each worksheet formula typed on standard input becomes a
// cell, "delete N" removes cell N, and the end of input terminates the servers and ends the program.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Excel;

namespace SheetHost
{
    /// <summary>
    /// The spreadsheet's callback for one server: on each notify it collects the new values.
    /// </summary>
    public class UpdateEvent : IRTDUpdateEvent
    {
        /// <summary>
        /// The server this callback drains; GetServer creates one UpdateEvent for each server.
        /// </summary>
        private readonly IRtdServer _server;

        public UpdateEvent(IRtdServer server)
        {
            _server = server;
        }

        public void UpdateNotify()
        {
            int count = 0;
            // RefreshData sets count through the ref argument and returns a two-row array: row 0
            // holds topic IDs and row 1 holds values, one column per updated cell.
            Array values = _server.RefreshData(ref count);
            for (int i = 0; i < count; i++)
                Console.WriteLine("cell " + values.GetValue(0, i) + " = " + values.GetValue(1, i));
        }

        public void Disconnect()
        {
            Console.WriteLine("server disconnected");
        }
    }

    public static class Program
    {
        /// <summary>
        /// Keys ignore case, so "zalveren" and "Zalveren" share one instance and one ServerStart.
        /// </summary>
        private static readonly Dictionary<string, IRtdServer> _servers = new Dictionary<string, IRtdServer>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Only cells whose ConnectData returned are recorded; a cell that shows #N/A never enters
        /// the map.
        /// </summary>
        private static readonly Dictionary<int, IRtdServer> _cells = new Dictionary<int, IRtdServer>();
        /// <summary>
        /// An ID is taken before the server check, so a formula that ends in #N/A still uses one
        /// up.
        /// </summary>
        private static int _nextTopicId = 1;
        /// <summary>
        /// A hidden control whose window receives BeginInvoke calls, so every server call runs on
        /// the STA thread that runs Main.
        /// </summary>
        private static Control _sheet;

        [STAThread]
        public static void Main()
        {
            _sheet = new Control();
            // Reading Handle creates the window now, on this thread; BeginInvoke throws if the
            // handle does not exist yet.
            IntPtr handle = _sheet.Handle;
            Thread reader = new Thread(ReadInput);
            // A background thread does not keep the process alive once Main returns, even while it
            // is blocked in ReadLine.
            reader.IsBackground = true;
            reader.Start();
            // A message loop without a form; it runs until Close calls ExitThread.
            Application.Run();
        }

        private static void ReadInput()
        {
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                string input = line.Trim();
                // The reader thread never touches a server; it only queues each line, and lines
                // are handled in input order.
                _sheet.BeginInvoke(new MethodInvoker(delegate { Enter(input); }));
            }
            // Queued after every pending line, so all formulas are handled before the servers
            // terminate.
            _sheet.BeginInvoke(new MethodInvoker(Close));
        }

        private static void Enter(string input)
        {
            int topicId;
            // Only a live cell number is accepted; "delete 9" with no cell 9 falls through and
            // prints the usage text.
            if (input.StartsWith("delete ") && int.TryParse(input.Substring(7), out topicId) && _cells.ContainsKey(topicId))
            {
                _cells[topicId].DisconnectData(topicId);
                _cells.Remove(topicId);
                return;
            }
            if (!input.StartsWith("=RTD(", StringComparison.OrdinalIgnoreCase) || !input.EndsWith(")"))
            {
                Console.WriteLine("Type a formula such as =RTD(\"Zalveren\",,\"Market\",\"CME/ES/DEC26\",\"BidPx\"), or delete N");
                return;
            }
            // Drops "=RTD(" and the last ")" and splits on every comma; the usage example gives
            // Zalveren, an empty slot, Market, CME/ES/DEC26, BidPx.
            string[] args = input.Substring(5, input.Length - 6).Split(',');
            for (int i = 0; i < args.Length; i++)
                args[i] = args[i].Trim().Trim('"');
            topicId = _nextTopicId++;
            IRtdServer server = GetServer(args[0]);
            // A formula needs at least the ProgId, the empty slot and one topic string.
            if (server == null || args.Length < 3)
            {
                Console.WriteLine("cell " + topicId + ": #N/A");
                return;
            }
            // args[1] is skipped; the topic strings start from args[2].
            Array strings = new object[args.Length - 2];
            Array.Copy(args, 2, strings, 0, strings.Length);
            bool getNewValues = false;
            object value = server.ConnectData(topicId, ref strings, ref getNewValues);
            _cells[topicId] = server;
            Console.WriteLine("cell " + topicId + ": " + value);
        }

        /// <summary>
        /// The first formula naming a server creates the class whose ProgId is that name and starts it.
        /// </summary>
        private static IRtdServer GetServer(string progId)
        {
            if (_servers.ContainsKey(progId))
                return _servers[progId];
            foreach (Type type in typeof(Talvezo.RTD.Server.RTDServer).Assembly.GetTypes())
            {
                ProgIdAttribute attribute = (ProgIdAttribute)Attribute.GetCustomAttribute(type, typeof(ProgIdAttribute));
                if (attribute != null && string.Equals(attribute.Value, progId, StringComparison.OrdinalIgnoreCase))
                {
                    IRtdServer server = (IRtdServer)Activator.CreateInstance(type);
                    _servers[progId] = server;
                    // The UpdateEvent is bound to the same server, and ServerStart's return value
                    // is printed.
                    Console.WriteLine("ServerStart " + progId + ": " + server.ServerStart(new UpdateEvent(server)));
                    return server;
                }
            }
            // An unknown name is not cached, so every formula that uses it searches the types
            // again.
            return null;
        }

        private static void Close()
        {
            // Servers are terminated without disconnecting their cells one by one.
            foreach (IRtdServer server in _servers.Values)
                server.ServerTerminate();
            Application.ExitThread();
        }
    }
}
