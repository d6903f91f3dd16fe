/*
 * Keeps bearings in a list in the order they were added, locking that list for every read and
 * write so timer callbacks and other threads can share it. When built with a maximum size, a timer
 * every ten seconds moves the oldest bearings past that size into a temporary file. ReadOverFlow
 * reads that file back and Clear deletes it. Add also feeds a queue shared by all lists, and
 * CalculateAverage gives a circular mean of the bearings up to a time.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Runtime.Serialization.Formatters.Binary;

namespace SolmeRix.Data
{
    /*Collection of Bearing objects identified by GeoSources
     *according to their timestamps
     */
    [Serializable]
    public class BearingList : IEnumerable<Bearing>
    {
        private List<Bearing> listOfBearings;

        /// <summary>
        /// The timer trims the list to this count; Add never checks it. The parameterless
        /// constructor sets Int32.MaxValue, and the collection constructor leaves it at 0.
        /// </summary>
        private int maximumSize;

        /// <summary>
        /// Fields marked NonSerialized are skipped by serialization, so a deserialized list has no
        /// timer and no overflow file.
        /// </summary>
        [NonSerialized]
        private System.Threading.Timer bearingListSizeTimer;
        [NonSerialized]
        private BinaryFormatter overFlowFormatter;
        [NonSerialized]
        private Stream overFlowStream;
        [NonSerialized]
        private string overFlowFileName;

        public string OverFlowFileName
        {
            get { return overFlowFileName; }
        }

        public BearingList()
        {
            listOfBearings = new List<Bearing>();
            maximumSize = Int32.MaxValue;
        }
        public BearingList(int maxSize)
        {
            listOfBearings = new List<Bearing>();
            maximumSize = maxSize;
            TimerCallback tcb = BearingAgeTimerDelegate;
            // The first tick comes after 10 s and then every 10 s, so the list can stay above
            // maxSize until the next tick.
            bearingListSizeTimer = new Timer(tcb, null, 10000, 10000);
        }

        // A bearing list is creatable from a collection of bearings
        // but the utility of this method is typically bearings will need to be added
        // and BearingAgeTimerDelegate called to avoid overflow
        public BearingList(IEnumerable<Bearing> bearings)
        {
            listOfBearings = new List<Bearing>();
            AddBearings(bearings);
        }

        /// <summary>
        /// This is static, so every BearingList enqueues here; Add locks the queue itself.
        /// </summary>
        [NonSerialized]
        public static Queue<Bearing> BearingQueue = new Queue<Bearing>();
        DateTime oldestBearingTime;
        DateTime newestBearingTime;
        /// <summary>
        /// Writes the oldest entry, at index 0, to the overflow stream and then removes it, until
        /// the count is down to maximumSize. With a maximum of 100 and 103 bearings, the three
        /// oldest are written in order. The file is created on the first overflow, and a null
        /// formatter marks that none exists.
        /// </summary>
        private void BearingAgeTimerDelegate(Object stateInfo)
        {
            lock (listOfBearings)
            {
                while (listOfBearings.Count > maximumSize)
                {
                    if (overFlowFormatter == null)
                    {
                        overFlowFileName = Path.GetTempFileName();
                        overFlowStream = new FileStream(overFlowFileName, FileMode.Create);
                        overFlowFormatter = new BinaryFormatter();
                    }
                    overFlowFormatter.Serialize(overFlowStream, listOfBearings[0]);
                    listOfBearings.RemoveAt(0);
                }
                if (listOfBearings.Count > 0)
                {
                    oldestBearingTime = listOfBearings[0].LocalTimeStamp;
                }
            }
        }
        /// <summary>
        /// Reads bearings from the start of the overflow file, oldest first, up to maxBearings;
        /// zero or less reads the whole file. The file keeps them, so each call starts again at the
        /// first one. Returns null when nothing has overflowed since construction or the last
        /// Clear.
        /// </summary>
        public List<Bearing> ReadOverFlow(int maxBearings)
        {
            // Under the list lock, as the timer writes to the same stream.
            lock (listOfBearings)
            {
                if (overFlowFormatter != null)
                {
                    int nBearings = 0;
                    overFlowStream.Position = 0; // rewind
                    var bList = new List<Bearing>();
                    while (overFlowStream.Position < overFlowStream.Length)
                    {
                        bList.Add((Bearing)overFlowFormatter.Deserialize(overFlowStream));
                        if (++nBearings == maxBearings)
                        {
                            // Leaves the position at the end, so the next write appends.
                            overFlowStream.Position = overFlowStream.Length;
                            break;
                        }
                    }
                    return bList;
                }
                return null;
            }
        }

        public IEnumerator<Bearing> GetEnumerator()
        {
            return new BearingListEnumerator(this);
        }
        // explicit interface implementation
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return new BearingListEnumerator(this);
        }
        // indexer
        internal Bearing this[int index]
        {
            get
            {
                Bearing t;
                lock (listOfBearings)
                {
                    t = listOfBearings[index];
                }
                return t;
            }
        }
        public int Count
        {
            get
            {
                int result;
                lock (listOfBearings)
                {
                    result = listOfBearings.Count;
                }
                return result;
            }
        }
        /// <summary>
        /// The bearing is appended at the end with no sorting and no size check; the shared queue
        /// gets it first, under its own lock.
        /// </summary>
        public void Add(Bearing b)
        {
            lock (BearingQueue)
            {
                BearingQueue.Enqueue(b);
            }
            lock (listOfBearings)
            {
                listOfBearings.Add(b);
                newestBearingTime = b.LocalTimeStamp;
                if (listOfBearings.Count == 1)
                {
                    oldestBearingTime = b.LocalTimeStamp;
                }
            }
        }
        //Clear the list
        public void Clear()
        {
            lock (listOfBearings)
            {
                // Nulling the formatter makes the next overflow create a new temporary file.
                if (overFlowFormatter != null)
                {
                    overFlowStream.Close();
                    File.Delete(overFlowFileName);
                    overFlowFormatter = null;
                }
                listOfBearings.Clear();
            }
        }

        public IEnumerable<Bearing> GetBearingsInTimeSpan(DateTime startTime, DateTime endTime)
        {
            IEnumerable<Bearing> resultSet;
            lock (listOfBearings)
            {
                // The query runs here, under the lock, so the caller enumerates a copy. The start
                // time is included and the end time excluded.
                resultSet = (from b in listOfBearings
                             where b.SiteTimeStamp >= startTime && b.SiteTimeStamp < endTime
                             select b).ToList();
            }
            return resultSet;
        }
        /// <summary>
        /// Returns the last entry appended, which need not carry the latest timestamp; null when
        /// the list is empty.
        /// </summary>
        public Bearing LatestBearing
        {
            get
            {
                lock (listOfBearings)
                {
                    if (listOfBearings.Count > 0)
                    {
                        return listOfBearings.Last();
                    }
                    else 
                        return null;
                }
            }
        }
        /// <summary>
        /// Matches by exact double equality and returns a new list.
        /// </summary>
        public List<Bearing> GetBearingsOnFrequency(double f)
        {
            lock (listOfBearings)
            {
                return (from b in listOfBearings
                        where b.Frequency == f
                        select b).ToList();
            }
        }

        /// <summary>
        /// Only the incoming batch is sorted by LocalTimeStamp. It goes after the existing entries,
        /// which are not re-sorted.
        /// </summary>
        public void AddBearings(IEnumerable<Bearing> bearings)
        {
            lock (listOfBearings)
            {
                listOfBearings.AddRange(from b in bearings
                                        orderby b.LocalTimeStamp
                                        select b);
                if (listOfBearings.Count > 0)
                {
                    newestBearingTime = listOfBearings.Last().LocalTimeStamp;
                    oldestBearingTime = listOfBearings[0].LocalTimeStamp;
                }
            }
        }
        // averages over samples up unto time
        public double CalculateAverage(DateTime time, int maxSamples, ref int nSamples)
        {
            lock (listOfBearings)
            {
                nSamples = 0;
                // Ordered newest first, so maxSamples keeps the most recent bearings at or before
                // time. Value is used, which for a mobile bearing adds its heading when one is
                // set.
                IEnumerable<Bearing> bearingsUpToTime = (from b in listOfBearings
                                                         where b.SiteTimeStamp <= time
                                                         orderby b.SiteTimeStamp descending
                                                         select b);

                int c = bearingsUpToTime.Count();
                // Summing sines and cosines handles the wrap at 360. For 350 and 30 the sums are
                // 0.326 and 1.851, and atan2 gives about 10 degrees, where a plain mean gives 190.
                // One match returns the Value of the list's first entry, none returns -1, and
                // nSamples stays 0 in both cases.
                if (c > 1)
                {
                    double sumSine = 0;
                    double sumCosine = 0;
                    double average;
                    foreach (Bearing b in bearingsUpToTime)
                    {
                        sumSine += Math.Sin((b.Value * Math.PI) / 180);
                        sumCosine += Math.Cos((b.Value * Math.PI) / 180);
                        // A maxSamples of zero or less never matches, so all qualifying bearings
                        // are used.
                        if (++nSamples == maxSamples)
                            break;
                    }
                    average = (180 / Math.PI) * Math.Atan2(sumSine, sumCosine);
                    // Atan2 ranges from -180 to 180; 340 and 350 give -15, which is shifted here
                    // to 345.
                    if (average < 0)
                    {
                        average += 360;
                    }
                    return average;
                }
                else if (c == 1)
                    return listOfBearings[0].Value;
                else
                    return -1;
            }
        }
    }
}
