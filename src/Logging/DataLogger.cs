using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SolmeRix.Logging
{
    /// <summary>
    /// Base of the file loggers. A logging session opens a new file named by GetFileName(start) in
    /// LogFileDirectory, writes the Header line and then drains the subclass's queue into it with
    /// FlushQueue on a timer until StopLogging. A file that got no data is removed when it closes.
    /// </summary>
    public abstract class DataLogger
    {
        /// <summary>
        /// Time in ms between two drains of the queue.
        /// </summary>
        private const int FlushInterval = 1000;

        /// <summary>
        /// Set by the subclasses whenever something was taken off their queue.
        /// </summary>
        protected bool gotData;

        /// <summary>
        /// The open log file, null outside a logging session.
        /// </summary>
        protected StreamWriter writer;

        private string logFileDirectory;
        private string logFileName;
        private System.Threading.Timer flushTimer;
        private readonly object writerLock = new object();

        protected DataLogger()
        {
        }

        public virtual string LogFileDirectory
        {
            get { return logFileDirectory; }
            set { logFileDirectory = value; }
        }

        /// <summary>
        /// Only an enabled logger opens a file in StartLogging.
        /// </summary>
        public bool Enabled { get; set; }

        /// <summary>
        /// First line of every file; nothing is written when it is empty.
        /// </summary>
        protected abstract string Header { get; }

        /// <summary>
        /// Takes everything off the queue and writes it to writer.
        /// </summary>
        protected abstract void FlushQueue();

        /// <summary>
        /// Drops everything queued.
        /// </summary>
        protected abstract void ClearQueue();

        /// <summary>
        /// Opens a new file for a session starting at startTime. What was queued before the start is
        /// dropped. Does nothing when the logger is not enabled.
        /// </summary>
        public void StartLogging(DateTime startTime)
        {
            if (!Enabled)
            {
                return;
            }
            StopLogging();
            lock (writerLock)
            {
                ClearQueue();
                gotData = false;
                Directory.CreateDirectory(LogFileDirectory);
                logFileName = Path.Combine(LogFileDirectory, GetFileName(startTime));
                writer = new StreamWriter(logFileName, false);
                if (!string.IsNullOrEmpty(Header))
                {
                    writer.WriteLine(Header);
                }
                writer.Flush();
                flushTimer = new System.Threading.Timer(FlushTimerCallback, null, FlushInterval, FlushInterval);
            }
        }

        /// <summary>
        /// Drains the queue once more and closes the file; a file that got no data is removed.
        /// </summary>
        public void StopLogging()
        {
            System.Threading.Timer timer = flushTimer;
            flushTimer = null;
            if (timer != null)
            {
                timer.Dispose();
            }
            lock (writerLock)
            {
                if (writer == null)
                {
                    return;
                }
                try
                {
                    FlushQueue();
                }
                catch (Exception e)
                {
                    ExceptionLogger.LogException(e);
                }
                finally
                {
                    writer.Close();
                    writer = null;
                    if (!gotData)
                    {
                        File.Delete(logFileName);
                    }
                }
            }
        }

        private void FlushTimerCallback(object state)
        {
            lock (writerLock)
            {
                if (writer == null)
                {
                    return;
                }
                try
                {
                    FlushQueue();
                    writer.Flush();
                }
                catch (Exception e)
                {
                    ExceptionLogger.LogException(e);
                }
            }
        }

        /// <summary>
        /// The user's documents folder, then the company and product names, then folderName.
        /// </summary>
        protected string GetDefaultLogDirectory(string folderName)
        {
            string personalFolder = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            return Path.Combine(personalFolder, Application.CompanyName, Application.ProductName, folderName);
        }

        /// <summary>
        /// The start time as yyyyMMdd-HHmmss with the .csv extension; the loggers put their kind in
        /// front of it.
        /// </summary>
        protected virtual string GetFileName(DateTime startTime)
        {
            return String.Format("{0}.csv", startTime.ToString("yyyyMMdd-HHmmss"));
        }
    }
}
