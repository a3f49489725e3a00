// Stands in for Web.Util.SingleComputationLock of the shared web library (not shipped):
// of the threads that ask at once, only the first runs the computation; the others wait for it and
// then skip it, because the precondition (for example "logged in") then holds.
using System;

namespace Web.Util
{
    public class SingleComputationLock
    {
        private readonly object m_lock = new object();

        public void Synchronize(Func<bool> computePrecondition, Action compute)
        {
            lock (m_lock)
            {
                if (!computePrecondition())
                    compute();
            }
        }
    }
}
