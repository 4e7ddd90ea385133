/*
 * Queues log messages from any thread into one of two lists under a lock, and a single background
 * thread drains them to a file. Log adds an entry stamped with the calling thread's hash and the
 * current time, then signals the event. The writer thread swaps the active list under the same
 * lock, appends the swapped-out list to the file and clears it, and waits on the event when a swap
 * yields an empty list. Current lazily creates one shared instance, and building any instance
 * starts its writer thread.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.IO;

namespace Talvezo.RTD.Server
{
    public class Logger
    {
        /// <summary>
        /// Guards _currentBuffer and every addition to it; the writer reads the swapped-out list
        /// outside the lock, because new entries then go only into the other list.
        /// </summary>
        protected Object _mutex = new Object();
        /// <summary>
        /// Auto-reset, so one Set releases one wait; a Set made while the writer is busy stays
        /// signalled, and the next WaitOne returns at once instead of sleeping past new entries.
        /// </summary>
        protected AutoResetEvent _resetEvent = new AutoResetEvent(false);
        
        protected List<Content> _buffer1 = new List<Content>();
        protected List<Content> _buffer2 = new List<Content>();
        /// <summary>
        /// Always refers to _buffer1 or _buffer2, and is the list that Log appends to.
        /// </summary>
        protected List<Content> _currentBuffer;

        protected Thread _writerThread;
        protected TextWriter _writer;
        
        protected string _filename = "RTD.log";

        protected class Content
        {
            public Content(string message, Exception e, DateTime timestamp)
            {
                _message   = message;
                _exception = e;
                _timestamp = timestamp;
            }

            protected string _message;
            protected Exception _exception;
            protected DateTime _timestamp;

            public string Message
                { get { return _message; } }
            public Exception Exception
                { get { return _exception; } }
            public DateTime Timestamp
                { get { return _timestamp; } }
        }

        protected static Logger _current;
        public static Logger Current
        {
            get 
            {
                if (_current == null)
                {
                    _current = new Logger();
                }

                return _current;
            }
        }

        /// <summary>
        /// Replaces the field's default name with a file in a Talvezo folder under the user's
        /// documents folder.
        /// </summary>
        public Logger()
        {
           _currentBuffer = _buffer1;
           _filename = Environment.GetFolderPath(Environment.SpecialFolder.Personal) + @"\Talvezo\Talvezo.RTD.Server.log";
            
                Start();
        }

        public string Filename
            { get { return _filename; } set { _filename = value; } }

        public void Start()
        {
            // A second call while the thread exists does nothing, so no extra writer or banner is
            // made.
            if (_writerThread == null)
            {
                _writerThread = new Thread(Write);
                _writerThread.Start();

                // These banner lines separate one run from the next in the appended file.
                Log(@"");
                Log(@"***********************************************");
                Log(@"");
            }
        }

        public void Log(string s, Exception e)
        {
            lock (_mutex)
            {
                // The time is taken when the entry is queued, not when it is written.
                _currentBuffer.Add(new Content("Thread[ " + Thread.CurrentThread.GetHashCode() + " ] " + s, e, DateTime.Now));
            }

            // Set is called after the lock is released, so the woken writer can take the lock
            // without waiting.
            _resetEvent.Set();
        }

        public void Log(string s)
        {
            Log(s, null);
        }

        protected List<Content> GetQueuedContent()
        {
            List<Content> queuedBuffer;

            lock (_mutex)
            {
                // For example, if entries went into _buffer1, the writer gets _buffer1 and later
                // Log calls fill _buffer2 until the next swap.
                queuedBuffer = _currentBuffer;

                // swap buffers
                if (_currentBuffer == _buffer1)
                {
                    _currentBuffer = _buffer2;
                }
                else
                {
                    _currentBuffer = _buffer1;
                }
            }

            return queuedBuffer;
        }

        protected void Write()
        {
            while (true)
            {
                List<Content> queuedBuffer = GetQueuedContent();

                // After waking, the loop swaps again and so picks up the list that received the
                // new entries.
                if (queuedBuffer.Count == 0)
                {
                    // block for a bit
                    _resetEvent.WaitOne();
                }
                else
                {
                    // write to file and reset
                    try
                    {
                        // The file is opened in append mode for each batch and closed in the
                        // finally, so it is held open only while a batch is written. Its folder is
                        // made first if it is missing.
                        Directory.CreateDirectory(Path.GetDirectoryName(_filename));
                        _writer = new StreamWriter(_filename, true /* append */);

                        foreach (Content c in queuedBuffer)
                        {
                            // Each entry becomes one line: month-day-year time with milliseconds,
                            // the message, and the exception's message if one is attached.
                            _writer.WriteLine(c.Timestamp.ToString("MM-dd-yyyy HH:mm:ss.fff") + " " + c.Message + (c.Exception != null ? " Exception[ " + c.Exception.Message + " ]" : ""));

                            if (c.Exception != null)
                            {
                                _writer.WriteLine("\tException: " + c.Exception.ToString());
                            }
                        }

                        // Cleared only after every entry is written; if writing throws, the empty
                        // catch keeps the entries, and a later swap makes this list current again,
                        // so they are retried with newer ones after them.
                        queuedBuffer.Clear();
                    }
                    catch { }
                    finally
                    {
                        if (_writer != null)
                        {
                            _writer.Close();
                            _writer = null;
                        }
                    }
                }
            }
        }

        public void Stop()
        {
            if (_writerThread != null)
            {
                try
                {
                    // Abort is the only way out of the writer's endless loop.
                    _writerThread.Abort();
                }
                catch (ThreadAbortException) { }
                finally
                {
                    _writerThread = null;
                    if (_writer != null)
                    {
                        _writer.Close();
                    }
                }
            }
        }

        ~Logger()
        {
            // The finalizer stops the writer thread through the same path as an explicit Stop
            // call.
            Stop();
        }
    }
}
