/*
 * Runs a delegate once per item, each on its own new thread, and blocks the caller until every
 * thread has finished. It then reports either whether all runs succeeded or the first item whose
 * run succeeded; a third helper retries a procedure with a pause before each try. Both waiting
 * methods hold a private lock while starting threads, so no thread's completion step can run until
 * the caller is inside Monitor.Wait, and the last thread to finish pulses that waiter. A thrown
 * exception counts as a failed run and is logged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using log4net;
using System.Threading;

namespace ZENRATEC.SnapAgent.Util
{
    public class ThreadsUtil<T>
    {
        private static readonly ILog _log = LogManager.GetLogger(typeof(ThreadsUtil<T>));

        //return true when process success, return false when process fail
        public static bool WaitForAsyncProcesses(IEnumerable<T> enumT, ProcessStart<T> procress)
        {
            // _lock is local to the call, so concurrent calls share no state; the lambdas capture
            // it together with result and completedCount.
            Object _lock = new Object();
            bool result = true;

            int completedCount = 0;
            // Holding the lock across every Start call makes each finally block wait until
            // Monitor.Wait below releases it, so the final PulseAll cannot fire before the caller
            // is waiting.
            lock (_lock)
            {
                foreach (T t in enumT)
                {
                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            if (!procress(t))
                            {
                                result = false;
                            }
                        }
                        catch (Exception e)
                        {
                            result = false;
                            _log.Error(e.ToString());
                            _log.Error(e.StackTrace);
                        }
                        finally
                        {
                            lock (_lock)
                            {
                                // enumT.Count() enumerates the sequence again on each check; with
                                // three items, the third completion brings completedCount to 3 and
                                // wakes the caller.
                                if (++completedCount >= enumT.Count())
                                {
                                    Monitor.PulseAll(_lock);
                                }
                            }
                        }

                    });

                    thread.Start();
                }

                // An empty sequence gives 0 < 0, which is false, so the method returns true at
                // once without waiting.
                if (completedCount < enumT.Count())
                {
                    Monitor.Wait(_lock);
                }
            } // _lock

            return result;
        }

        //return processes success's resource when one of processes success,
        //return default(T) when all processes fail
        public static T WaitForOneThreadSuccess(IEnumerable<T> enumT, ProcessStart<T> procress)
        {
            Object _lock = new Object();
            Object _resultLock = new Object();
            bool result = false;
            int completedCount = 0;
            // Stays default(T) unless some run succeeds, so the caller gets default(T) when every
            // run fails or the sequence is empty.
            T finalt = default(T);

            lock (_lock)
            {
                foreach (T t in enumT)
                {
                    Thread thread = new Thread(() =>
                    {
                        try
                        {
                            bool normalFinish = procress(t);

                            // _resultLock lets only the first successful run set finalt, because
                            // later successes see result already true; the caller still waits for
                            // every thread, not just the first success.
                            lock (_resultLock)
                            {
                                // after one process complete normally, change result to true and PulseAll                            
                                if (result == false && normalFinish)
                                {
                                    result = normalFinish;
                                    finalt = t;

                                    Monitor.PulseAll(_resultLock);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            _log.Error(e.ToString());
                            _log.Error(e.StackTrace);
                        }
                        finally
                        {
                            lock (_lock)
                            {
                                if (++completedCount >= enumT.Count())
                                {
                                    Monitor.PulseAll(_lock);
                                }
                            }
                        }

                    });

                    thread.Start();
                }

                if (completedCount < enumT.Count())
                {
                    Monitor.Wait(_lock);
                }
            } // _lock

            return finalt;
        }

        /// <summary>
        /// Calls procedure up to maxRetryCount times, sleeping timeInterval ms before every call
        /// including the first, and stops at the first true; for example, 3 and 1000 give at most
        /// three calls over about three seconds, and 0 makes no call.
        /// </summary>
        public static void RetryProcedure(int maxRetryCount, int timeInterval, ProcedureStart procedure)
        {
            for (int i = 0; i < maxRetryCount; ++i)
            {
                _log.Info("Retry: " + (i + 1));
                
                Thread.Sleep(timeInterval);

                if (procedure())
                {
                    break;
                }
            }
        }
    }
}
