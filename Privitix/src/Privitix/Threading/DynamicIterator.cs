/*
 * Enumerates an IList that other threads may change, and returns itself as the enumerator, so each
 * instance holds a single position. Each MoveNext locks the list, rereads Count and stays at the
 * current index until the item there is the one last returned. Because of this, removing an item
 * at or before the position does not skip the next item.
 */
using System.Collections;
using System.Collections.Generic;

namespace Privitix.Threading
{
    /// <summary>
    /// If using this class, only read access to the list is allowed outside this class.
    /// </summary>
    public class DynamicIterator: IEnumerable, IEnumerator
    {
        IList m_list = null;
        object m_objLast = null;
        object m_objCurrent = null;
        int m_iListCount = 0;
        int m_iListIndex = 0;

        public DynamicIterator(IList list)
        {
            m_list = list;
        }

        #region IEnumerable Members

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this;
        }

        #endregion

        #region IEnumerator Members

        object IEnumerator.Current
        {
            get 
            {
                return m_objCurrent;
            }
        }

        bool IEnumerator.MoveNext()
        {
            // Throws LockTimeoutException if the list's monitor is not obtained within 15000 ms.
            using (TimedLock.Lock(m_list))
            {
                m_iListCount = m_list.Count;
                while (true)
                {
                    m_objCurrent = null;
                    if (m_iListIndex < m_iListCount)
                    {
                        m_objCurrent = m_list[m_iListIndex];
                        // The index advances only past the item just returned. For example, after
                        // A is returned at index 0, the next call finds A again, moves to index 1
                        // and returns B. A null item ends the enumeration early.
                        if (m_objCurrent == m_objLast)
                            m_iListIndex++;
                        else
                            break;
                    }
                    else
                        break;
                }
                m_objLast = m_objCurrent;
            }
            return m_objCurrent != null ? true : false;
        }

        void IEnumerator.Reset()
        {
            m_objLast = null;
            m_objCurrent = null;
            m_iListCount = 0;
            m_iListIndex = 0;
        }

        #endregion
    }
}
