/*
 * Four DataLogger subclasses each drain a static queue into a log file, and a static helper prints
 * exceptions to the console. Each logger constructor takes its directory from application
 * settings; if that setting is empty, it uses GetDefaultLogDirectory and stores the result back.
 * The bearing, target and text loggers format every dequeued item as one comma-separated row
 * matching their Header. They write that row only if a writer is open, and they mark gotData.
 * Every queue access in these overrides holds a Monitor lock on the queue object. RemoteLogger
 * owns a private queue that Log fills, and it writes the queued strings verbatim with an empty
 * Header.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SolmeRix.Data;
using SolmeRix.Targeting;
using System.Diagnostics;


namespace SolmeRix.Logging
{
    /// <summary>
    /// Logger is created during type initialization, so the constructor reads settings the first
    /// time the class is used.
    /// </summary>
    public class BearingLogger : DataLogger
    {
        public static BearingLogger Logger = new BearingLogger();

        public override string LogFileDirectory
        {
            get
            {
                return base.LogFileDirectory;
            }
            set
            {
                // The base setter runs first, then the same path is stored in BearingLogDirectory,
                // keeping settings in step with any later change.
                base.LogFileDirectory = value;
                Properties.Settings.Default.BearingLogDirectory = value;
            }

        }
        public BearingLogger()
        {
            // A null or empty setting falls back to the "Bearing" default directory. The property
            // setter already stores it in settings, so the explicit assignment that follows stores
            // the same value again.
            if (string.IsNullOrEmpty(Properties.Settings.Default.BearingLogDirectory))
            {
                this.LogFileDirectory = GetDefaultLogDirectory("Bearing");
                Properties.Settings.Default.BearingLogDirectory = this.LogFileDirectory;
            }
            else
            {
                this.LogFileDirectory = Properties.Settings.Default.BearingLogDirectory;
            }
        }

        protected override string Header
        {
            get
            {
                // Column order matches the seven Append steps in FlushQueue, so changing one side
                // means changing the other.
                return "Date,Time,Bearing,RSSI,Frequency,Site Name,Location";
            }
        }

        protected override string GetFileName(DateTime startTime)
        {
            // Prefixes whatever DataLogger.GetFileName builds from the start time with "Bearing".
            return @"Bearing" + base.GetFileName(startTime);
        }

        protected override void FlushQueue()
        {
            // The lock is taken on the queue instance fetched here. The loop reads
            // BearingList.BearingQueue again, so both refer to the same object only while that
            // member keeps returning it.
            Queue<Bearing> bearingQueue = BearingList.BearingQueue;
            Monitor.Enter(bearingQueue);
            try
            {
                while (BearingList.BearingQueue.Count > 0)
                {
                    // Set as soon as any item is dequeued, even when writer is null and the row is
                    // dropped.
                    gotData = true;
                    Bearing queuedBearing = BearingList.BearingQueue.Dequeue();
                    // The dictionary indexer throws if GeoSourceID is absent. The finally block
                    // still releases the lock, and bearings still queued wait for the next flush.
                    SourceData queuedGeo = SourceData.SourceDictionary[queuedBearing.GeoSourceID];

                    // The "/" in this format is replaced by the current culture's date separator.
                    // The "f" in the next line gives tenths of a second, so 14:05:09.37 is written
                    // as 14:05:09.3.
                    StringBuilder sb = new StringBuilder(queuedBearing.SiteTimeStamp.ToString("MM/dd/yyyy") + @",");

                    sb.Append(queuedBearing.SiteTimeStamp.ToString("HH:mm:ss.f") + @",");
                    sb.Append(queuedBearing.Value.ToString() + @",");
                    sb.Append(queuedBearing.SMeter.ToString() + @",");
                    sb.Append(queuedBearing.Frequency.ToString() + @",");
                    sb.Append(queuedGeo.GeoSourceData.Name + @",");
                    sb.Append((queuedBearing.Location.ToString()));

                    // With no open writer the row is discarded, but the item has already left the
                    // queue.
                    if (writer != null)
                    {
                        writer.WriteLine(sb.ToString());
                    }
                }

            }
            finally
            {
                Monitor.Exit(bearingQueue);
            }
        }

        protected override void ClearQueue()
        {
            Queue<Bearing> bearingQueue = BearingList.BearingQueue;
            Monitor.Enter(bearingQueue);
            try
            {
                BearingList.BearingQueue.Clear();
            }
            finally
            {
                Monitor.Exit(bearingQueue);
            }
        }
    }


    public class TargetLogger : DataLogger
    {
        public static TargetLogger Logger = new TargetLogger();


        public override string LogFileDirectory
        {
            get
            {
                return base.LogFileDirectory;
            }
            set
            {
                base.LogFileDirectory = value;
                Properties.Settings.Default.TargetLogDirectory = value;
            }

        }

        public TargetLogger()
        {
            // Same fallback as the bearing logger, using the "Target" default directory.
            if (string.IsNullOrEmpty(Properties.Settings.Default.TargetLogDirectory))
            {
                   this.LogFileDirectory = GetDefaultLogDirectory("Target");
                    Properties.Settings.Default.TargetLogDirectory = this.LogFileDirectory;
            }
            else
            {
                 this.LogFileDirectory = Properties.Settings.Default.TargetLogDirectory;
            }
        }

        protected override void ClearQueue()
        {
            Queue<TargetLog> targetQueue = TargetLog.TargetQueue;
            Monitor.Enter(targetQueue);
            try
            {
                TargetLog.TargetQueue.Clear();
            }
            finally
            {
                Monitor.Exit(targetQueue);
            }
        }

        protected override void FlushQueue()
        {
            Queue<TargetLog> targetQueue = TargetLog.TargetQueue;
            Monitor.Enter(targetQueue);
            try
            {
                // Unlike the bearing logger, gotData is set after the write attempt, but still for
                // every dequeued item.
                while (TargetLog.TargetQueue.Count > 0)
                {
                    TargetLog loggedTarget = TargetLog.TargetQueue.Dequeue();

                    // The dashes here are literal, so target dates keep dashes whatever the
                    // culture.
                    StringBuilder sb = new StringBuilder(loggedTarget.Estimate.TimeStamp.ToString("MM-dd-yyyy") + ",");

                    // The trailing comma sits inside the format string and is copied as a literal,
                    // so no separate comma is appended.
                    sb.Append(loggedTarget.Estimate.TimeStamp.ToString("HH:mm:ss.f,"));
                    sb.Append(loggedTarget.Name + ",");
                    sb.Append(loggedTarget.Estimate.EstimatedLocation.ToString() + ",");
                    // "#####0" rounds CEP to a whole number with at least one digit: 123.6 becomes
                    // "124" and 0.4 becomes "0".
                    sb.Append(loggedTarget.Estimate.CEP.ToString("#####0"));


                    if (writer != null)
                    {
                        writer.WriteLine(sb.ToString());
                    }

                    gotData = true;
                }
            }
            finally
            {
                Monitor.Exit(targetQueue);
            }
        }

        protected override string GetFileName(DateTime startTime)
        {
            return @"Target" + base.GetFileName(startTime);
        }

        protected override string Header
        {
            get 
            {
                return "Date,Time,Target Name,Target Location,CEP (m)"; 
            }
        }
    }

    public class TextMessageLogger : DataLogger
    {
        public static TextMessageLogger Logger = new TextMessageLogger();

        public override string LogFileDirectory
        {
            get
            {
                return base.LogFileDirectory;
            }
            set
            {
                base.LogFileDirectory = value;
                Properties.Settings.Default.TextMessageLogDirectory = value;
            }

        }

        public TextMessageLogger()
        {
            // Same fallback as the other loggers, using the "Text Messages" default directory.
            if (string.IsNullOrEmpty(Properties.Settings.Default.TextMessageLogDirectory))
            {
                this.LogFileDirectory = GetDefaultLogDirectory("Text Messages");
                Properties.Settings.Default.TextMessageLogDirectory = this.LogFileDirectory;
            }
            else
            {
                this.LogFileDirectory = Properties.Settings.Default.TextMessageLogDirectory;
            }
        }

        protected override void ClearQueue()
        {
            Queue<TextMessageLog> messageQueue = TextMessageLog.TextMessageQueue;
            Monitor.Enter(messageQueue);
            try
            {
                TextMessageLog.TextMessageQueue.Clear();
            }
            finally
            {
                Monitor.Exit(messageQueue);
            }
        }

        protected override void FlushQueue()
        {
            var messageQueue = TextMessageLog.TextMessageQueue;
            Monitor.Enter(messageQueue);
            try
            {
                //We want to pull the messages off the queue as quickly as possible,
                while (TextMessageLog.TextMessageQueue.Count > 0)
                {
                    TextMessageLog queuedMessage = TextMessageLog.TextMessageQueue.Dequeue();

                    //Let's create the output string first
                    //TextMessageFormat: 07-20-2011,13:24:48,349ADC,3E7ADC,THIS IS TEXT 

                    StringBuilder sb = new StringBuilder(queuedMessage.TextMessage.TimeStamp.ToString("MM-dd-yyyy") + @",");

                    // Only whole seconds are written here, unlike the tenths in the bearing and
                    // target logs.
                    sb.Append(queuedMessage.TextMessage.TimeStamp.ToString("HH:mm:ss") + @",");
                    sb.Append(queuedMessage.From + @",");
                    sb.Append(queuedMessage.To + @",");
                    // The text is appended unquoted as the final field.
                    sb.Append((queuedMessage.TextMessage.Text));

                    if (writer != null)
                        writer.WriteLine(sb.ToString());

                    gotData = true;
                }
            }
            finally
            {
                Monitor.Exit(messageQueue);
            }
        }

        protected override string Header
        {
            get
            {
                return "Date,Time,From,To,Text";
            }
        }

        protected override string GetFileName(DateTime startTime)
        {
            return @"Text" + base.GetFileName(startTime);
        }
    }

    /// <summary>
    /// Its constructor is private, so remoteLogger is the only instance.
    /// </summary>
    public class RemoteLogger : DataLogger
    {
        public static RemoteLogger remoteLogger = new RemoteLogger();


        private RemoteLogger()
        {

            // Uses XMLLogDirectory and the "ServerXML" default. There is no LogFileDirectory
            // override here, so later directory changes are not written back to settings.
            if (string.IsNullOrEmpty(Properties.Settings.Default.XMLLogDirectory))
            {
                this.LogFileDirectory = GetDefaultLogDirectory("ServerXML");
                Properties.Settings.Default.XMLLogDirectory = this.LogFileDirectory;
            }
            else
            {
                this.LogFileDirectory = Properties.Settings.Default.XMLLogDirectory;
            }


            // Turned on during construction, before any caller can change it.
            Enabled = true;
        }

        protected override string Header
        {
            get
            {
                return string.Empty;
            }
        }

        protected override void ClearQueue()
        {
            // Takes the queue lock that Log and FlushQueue use.
            Queue<String> queue = logQueue;
            Monitor.Enter(queue);
            try
            {
                logQueue.Clear();
            }
            finally
            {
                Monitor.Exit(queue);
            }
        }

        protected override void FlushQueue()
        {

            Queue<String> queue = logQueue;
            Monitor.Enter(queue);
            try
            {
                while (logQueue.Count > 0)
                {
                    String log = logQueue.Dequeue();
                    // Write rather than WriteLine, so entries appear exactly as queued with no
                    // separator added. Each entry is flushed as soon as it is written.
                    writer.Write(log);
                    writer.Flush();
                }
            }
            finally
            {
                Monitor.Exit(queue);
            }
        }

        /// <summary>
        /// Queues up the string to be logged
        /// </summary>
        /// <param name="xmlString"></param>
        public void Log(string xmlString)
        {
            // Set on every call, before the lock is taken and before the string is actually
            // queued.
            gotData = true;
            Queue<String> queue = logQueue;
            Monitor.Enter(queue);
            try
            {
                logQueue.Enqueue(xmlString);
            }
            finally
            {
                Monitor.Exit(queue);
            }
        }

        /// <summary>
        /// Static and private, so only this class's Log, FlushQueue and ClearQueue touch it.
        /// </summary>
        private static Queue<String> logQueue = new Queue<String>();

        protected override string GetFileName(DateTime startTime)
        {
            // Builds its own name instead of the base one. A start at 14:05:09 gives a name ending
            // in "-140509.txt" after eight date digits.
            return @"Remote" + String.Format("{0}.txt", startTime.ToString("yyyyMMdd-HHmmss"));
        }

    }

    public static class ExceptionLogger
    { 
        /// <summary>
        /// Prints the message and stack trace of the exception and of one inner exception only.
        /// Deeper nested inner exceptions are not printed.
        /// </summary>
        public static void LogException(Exception ex)
        {
                Console.WriteLine(ex.Message);
                Console.WriteLine(ex.StackTrace);

                if (ex.InnerException != null)
                { 
                    Console.WriteLine("Inner Exception");                    Console.WriteLine(ex.InnerException.Message);
                    Console.WriteLine(ex.InnerException.StackTrace);

                }
        }
    }

}
