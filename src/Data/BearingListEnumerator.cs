using System;
using System.Collections;
using System.Collections.Generic;

namespace SolmeRix.Data
{
    /// <summary>
    /// Walks a BearingList through its locked indexer and Count, so each step takes the list lock
    /// and bearings added while enumerating are reached as well.
    /// </summary>
    public class BearingListEnumerator : IEnumerator<Bearing>
    {
        private readonly BearingList list;
        private int index = -1;
        private Bearing current;

        public BearingListEnumerator(BearingList list)
        {
            this.list = list;
        }

        public Bearing Current
        {
            get { return current; }
        }

        object IEnumerator.Current
        {
            get { return current; }
        }

        public bool MoveNext()
        {
            if (++index < list.Count)
            {
                current = list[index];
                return true;
            }
            index = list.Count;
            current = null;
            return false;
        }

        public void Reset()
        {
            index = -1;
            current = null;
        }

        public void Dispose()
        {
        }
    }
}
