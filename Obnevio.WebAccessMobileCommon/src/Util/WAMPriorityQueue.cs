/*
 * Limits how many export jobs run at once and orders the waiting ones by priority.
 * WAMScheduleManager.DoWork runs a job at once while no more than eight calls are counted; beyond
 * that the job is wrapped in a WAMExportJob with a manual-reset event, queued in WAMPriorityQueue
 * and blocked until another call finishes. Each finishing call dequeues the highest-ranked waiting
 * job and signals it, so a finishing job hands its slot to one waiter. WAMPriorityQueue is a
 * binary max-heap in a list, with equal priorities served oldest first.
 */
using Obnevio.WebAccessMobileCommon.Imaging;
using System;
using System.Collections.Generic;
using System.Threading;
using Web.Util;

namespace Obnevio.WebAccessMobileCommon.Util
{
    internal sealed class WAMExportJob
    {
        public int Priority { get; set; }
        public DateTime TimeStamp { get; private set; }
        public WAMDoExport DoExportObj { get; private set; }
        public EventWaitHandle EventWaitHandleObj { get; private set; }

        public WAMExportJob(int priority, WAMDoExport doExportObj, EventWaitHandle eventWaitHandleObj)
        {
            this.Priority = priority;
            // Creation time in local time, used to break ties between jobs of equal priority.
            this.TimeStamp = DateTime.Now;
            this.DoExportObj = doExportObj;
            this.EventWaitHandleObj = eventWaitHandleObj;
        }

        public void DoJob()
        {
            DoExportObj.DoExportJob();
        }
    }

    internal class WAMScheduleManager
    {
        /// <summary>
        /// Single shared instance, so the job count and the queue are shared by every caller that
        /// goes through it.
        /// </summary>
        public static readonly WAMScheduleManager Manager = new WAMScheduleManager();

        /// <summary>
        /// The kinds of scheduled export; the value is the job priority, a higher one runs first.
        /// </summary>
        public enum ScheduleType
        {
            Bitmap
        }

        WAMPriorityQueue PQ = new WAMPriorityQueue();
        private int totalJobs = 0;
        private readonly object m_sync = new object();

        // The maximum number of multiple jobs that can be run at once
        private const int MaxRunningThreads = 8;

        public WAMScheduleManager(){ }

        public void DoWork(int priority, WAMDoExport exp)
        {
            try
            {
                WAMExportJob job = null;
                lock (m_sync)
                {
                    // The counter rises for every call, including ones that end up waiting; the
                    // ninth concurrent call sees 9 and queues.
                    if (System.Threading.Interlocked.Increment(ref totalJobs) > MaxRunningThreads)
                    {
                        job = new WAMExportJob(priority, exp,
                                                new EventWaitHandle(false, System.Threading.EventResetMode.ManualReset));
                        PQ.Enqueue(job);
                    }
                }
                if (job == null)
                {
                    exp.DoExportJob();
                }
                else
                {
                    // Blocks until a finishing call signals this event; each event is used for one
                    // wait and is not reset.
                    job.EventWaitHandleObj.WaitOne();
                    exp.DoExportJob();
                }
            }
            catch
            {
                throw;
            }
            finally
            {
                // Runs whether the export succeeded or threw, so a failed job still wakes the next
                // waiter and releases its count.
                lock (m_sync)
                {
                    WAMExportJob jobToRun = PQ.Dequeue();
                    if (jobToRun != null)
                    {
                        jobToRun.EventWaitHandleObj.Set();
                    }
                    Interlocked.Decrement(ref totalJobs);
                }
            }
        }
    }

    /// <summary>
    /// Binary max-heap stored in a list: the children of index p sit at 2p+1 and 2p+2 and its
    /// parent at (p-1)/2, so index 0 holds the job compareJobPriority ranks highest.
    /// </summary>
    internal class WAMPriorityQueue
    {
        private List<WAMExportJob> m_JobQueue;
        private object m_lock;
        public WAMPriorityQueue()
        {
            m_JobQueue = new List<WAMExportJob>();
            m_lock = new object();
        }

        public void Enqueue(WAMExportJob job)
        {
            if (job == null)
            {
                return;
            }

            using (new LockWrapper(m_lock))
            {
                // add the job into the heap
                m_JobQueue.Add(job);
                // Readjust the heap to keep descending order
                HeapifyingFromEndToTop(m_JobQueue.Count - 1);
            }
        }

        /// <summary>
        /// Takes the root, moves the last element into its place and sifts it down; returns null on
        /// an empty queue.
        /// </summary>
        public WAMExportJob Dequeue()
        {
            using (new LockWrapper(m_lock))
            {
                if (m_JobQueue.Count > 0)
                {
                    WAMExportJob firstJob = m_JobQueue[0];
                    m_JobQueue[0] = m_JobQueue[m_JobQueue.Count - 1];
                    m_JobQueue.RemoveAt(m_JobQueue.Count - 1);
                    HeapifyingFromTopToEnd();
                    return firstJob;
                }
                return null;
            }
        }

        /// <summary>
        /// Sift-down from the root: swaps with the higher-ranked child until neither child outranks
        /// it; a root of priority 1 with children of priority 3 and 5 swaps with index 2.
        /// </summary>
        private void HeapifyingFromTopToEnd()
        {
            int pos = 0;
            while (true)
            {
                int forExchangePos = pos;

                int child1 = 2 * pos + 1;
                int child2 = 2 * pos + 2;

                if (child1 < m_JobQueue.Count && this.compareJobPriority(m_JobQueue[child1], m_JobQueue[forExchangePos]) > 0)
                {
                    forExchangePos = child1;
                }

                if (child2 < m_JobQueue.Count && this.compareJobPriority(m_JobQueue[child2], m_JobQueue[forExchangePos]) > 0)
                {
                    forExchangePos = child2;
                }

                if (forExchangePos == pos)
                {
                    break;
                }
                else
                {
                    ExchangeElement(forExchangePos, pos);
                    pos = forExchangePos;
                }
            }
        }

        /// <summary>
        /// Sift-up: swaps the element at pos with its parent while it outranks it and returns its
        /// final index, or -1 when pos is past the end.
        /// </summary>
        private int HeapifyingFromEndToTop(int pos)
        {
            if (pos >= this.m_JobQueue.Count)
                return -1;
            int parentPos;
            while (pos > 0)
            {
                parentPos = (pos - 1) / 2;
                if (compareJobPriority(m_JobQueue[pos], m_JobQueue[parentPos]) > 0)
                {
                    ExchangeElement(pos, parentPos);
                    pos = parentPos;
                }
                else
                    break;
            }
            return pos;
        }

        private void ExchangeElement(int pos1, int pos2)
        {
            WAMExportJob temp = m_JobQueue[pos1];
            m_JobQueue[pos1] = m_JobQueue[pos2];
            m_JobQueue[pos2] = temp;
        }

        /// <summary>
        /// Positive when job1 should run before job2: higher priority wins, and on equal priority
        /// the timestamps are compared in reverse, so a job created at 10:00 ranks above one
        /// created at 10:01.
        /// </summary>
        private int compareJobPriority(WAMExportJob job1, WAMExportJob job2)
        {
            // If the priorities are the same, compare timestamps
            if (job1.Priority == job2.Priority)
            {
                return DateTime.Compare(job2.TimeStamp, job1.TimeStamp);
            }
            else if (job1.Priority > job2.Priority)
                return 1;
            else
                return -1;
        }
    }

}
