/*
 * Reads and adjusts the process thread pool limits: formats the current minimum and maximum worker
 * and I/O counts, raises the I/O minimum on request, and throws when free threads run low.
 */
using System;
using System.Threading;

namespace Velvarel.Core.Threading
{
    public static class ThreadPoolUtil
    {
        public static string GetThreadPoolConfigurationString()
        {
            int minWorker;
            int minIO;
            ThreadPool.GetMinThreads(out minWorker, out minIO);

            int maxWorker;
            int maxIO;
            ThreadPool.GetMaxThreads(out maxWorker, out maxIO);

            return string.Format("minWorker = {0}, maxWorker = {1}, minIO = {2}, maxIO = {3}", minWorker, maxWorker, minIO, maxIO);
        }

        public static bool SetMinThreadPoolIoThreads(int minThreads)
        {
            int minWorker;
            int minIO;
            ThreadPool.GetMinThreads(out minWorker, out minIO);

            int maxWorker;
            int maxIO;
            ThreadPool.GetMaxThreads(out maxWorker, out maxIO);

            if (minIO < minThreads)
            {
                // SetMinThreads fails when the minimum would exceed the maximum, so the I/O
                // maximum is raised first; worker counts are passed through unchanged.
                if (maxIO < minThreads)
                {
                    ThreadPool.SetMaxThreads(maxWorker, minThreads);
                }
                return ThreadPool.SetMinThreads(minWorker, minThreads);
            }

            // The current I/O minimum already meets the request, so nothing changes.
            return true;
        }

        public static void ThrowIfNotEnoughThreadsInThreadPool()
        {
            int workerThreads;
            int portThreads;
            ThreadPool.GetAvailableThreads(out workerThreads, out portThreads);
            // Fewer than two free worker or I/O threads counts as too low.
            if (workerThreads < 2 || portThreads < 2)
            {
                throw new InvalidOperationException("Threadpool is low on threads, aborting the request to avoid a deadlock.");
            }
        }
    }
}
