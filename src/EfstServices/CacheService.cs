/*
 * Keeps an ordered, persisted queue of audit and configuration operations that could not reach the
 * EFR service, and replays it once the service answers again. CacheIfNotEmpty queues an operation
 * only while earlier entries wait, so nothing overtakes them. CacheAndDelayIfEmpty always queues
 * it, and starts an empty queue with a ConnectionLost audit and a retry. Every ten seconds a retry
 * probes the service and sends ConnectionRestored, then drains the queue between SyncStarted and
 * SyncEnded audits, removing each entry only after it was accepted. A lock keeps queue changes
 * apart from the drain, and Dispose stops further retries.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Brarovo.Front.Api.EfstaAt.EfstaAtProtocol;
using Brarovo.Front.Api.EfstaAt.Helpers;
using Brarovo.Front.Api.EfstaAt.LocalStorage;

namespace Brarovo.Front.Api.EfstaAt.EfstServices
{
    internal sealed class CacheService : IDisposable
    {
        private void LogMethodInfo([CallerMemberName] string methodName = null)
        {
            Log.Info($"{nameof(CacheService)}.{methodName}");
        }

        private readonly TimeSpan checkPeriod = TimeSpan.FromSeconds(10);
        /// <summary>
        /// Cancelled by Dispose: a pending Task.Delay then ends cancelled, and the
        /// OnlyOnRanToCompletion continuation never runs the retry.
        /// </summary>
        private readonly CancellationTokenSource cts = new CancellationTokenSource();
        /// <summary>
        /// Held for the check-then-append in the Cache methods and for the whole drain, so an
        /// operation cannot be queued or tested for emptiness halfway through a replay.
        /// </summary>
        private readonly object syncObj = new object();

        internal CacheService()
        {
            lock (syncObj)
            {
                // Entries left over from an earlier run are retried at once on a pool thread
                // instead of after a full period.
                if (EfstaAtPlugin.DataStorage.ContainsCachedOperations())
                {
                    Log.Warn($"{nameof(CacheService)}. Cached operations list is not empty. Calling {nameof(CheckConnectionAndResendCache)}...");
                    Task.Run(() => CheckConnectionAndResendCache(), cts.Token).RethrowExceptionToMainThread();
                }
            }
        }

        /// <summary>
        /// Returns true after appending when the queue already holds entries, keeping the new
        /// operation behind them; with an empty queue it stores nothing and returns false.
        /// </summary>
        internal bool CacheIfNotEmpty<T>(T operation) where T : class
        {
            lock (syncObj)
            {
                if (EfstaAtPlugin.DataStorage.ContainsCachedOperations())
                {
                    Log.Info($"{nameof(CacheService)}.{nameof(CacheIfNotEmpty)}. Cache {operation.GetType().Name} operation.");
                    EfstaAtPlugin.DataStorage.CacheOperation(operation);
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// With an empty queue the order becomes ConnectionLost, then the operation, and a retry is
        /// scheduled; with a non-empty queue the operation is only appended and no extra retry is
        /// scheduled.
        /// </summary>
        internal void CacheAndDelayIfEmpty<T>(T operation) where T : class
        {
            lock (syncObj)
            {
                var isEmpty = !EfstaAtPlugin.DataStorage.ContainsCachedOperations();
                if (isEmpty)
                {
                    CacheConnectionLost(nameof(CacheAndDelayIfEmpty));
                }

                Log.Info($"{nameof(CacheService)}.{nameof(CacheAndDelayIfEmpty)}. Cache {operation.GetType().Name} operation.");
                EfstaAtPlugin.DataStorage.CacheOperation(operation);

                if (isEmpty)
                {
                    ScheduleResend(nameof(CacheAndDelayIfEmpty));
                }
            }
        }

        /// <summary>
        /// The probe and the ConnectionRestored audit run without the lock, so the Cache methods
        /// are not blocked while the service is unreachable.
        /// </summary>
        private void CheckConnectionAndResendCache()
        {
            if (cts.IsCancellationRequested)
            {
                return;
            }

            Log.Info($"{nameof(CacheService)}.{nameof(CheckConnectionAndResendCache)}. Try to connect to EFR.");

            try
            {
                // Used as a reachability probe: any exception counts as no connection and
                // reschedules the retry.
                EfstaAtService.GetEfrState(false);
                // recover connection
                var audit = Factory.CreateAudit(AuditEvent.ConnectionRestored);
                // ConnectionRestored is sent directly, not queued; if it fails, the queue is left
                // unchanged and only the retry is rescheduled.
                try
                {
                    EfstaAtService.CheckError(EfstaAtService.ResendAudit(audit).AuditC.Result);
                }
                catch (Exception e)
                {
                    Log.Error($"{nameof(CacheService)}.{nameof(CheckConnectionAndResendCache)}. Send Audit (ConnectionRestored) failed. {e.GetType().FullName}: {e.Message}");
                    ScheduleResend(nameof(CheckConnectionAndResendCache));
                    return;
                }
            }
            catch (Exception e)
            {
                Log.Error($"{nameof(CacheService)}.{nameof(CheckConnectionAndResendCache)}. Couldn't connect to EFR. {e.GetType().FullName}: {e.Message}");
                ScheduleResend(nameof(CheckConnectionAndResendCache));
                return;
            }

            ResendCache();
        }

        private void ResendCache()
        {
            LogMethodInfo();

            lock (syncObj)
            {
                var audit = Factory.CreateAudit(AuditEvent.SyncStarted);
                try
                {
                    EfstaAtService.CheckError(EfstaAtService.ResendAudit(audit).AuditC.Result);
                }
                catch (Exception e)
                {
                    Log.Error($"{nameof(CacheService)}.{nameof(ResendCache)}. Send Audit (SyncStarted) failed. {e.GetType().FullName}: {e.Message}");
                    // A failure appends a fresh ConnectionLost audit behind the remaining entries,
                    // so the next replay sends it after them.
                    CacheConnectionLost(nameof(ResendCache));
                    ScheduleResend(nameof(ResendCache));
                    return;
                }

                // The drain expects at least one entry; an empty queue here throws after
                // SyncStarted was already sent.
                var operation = EfstaAtPlugin.DataStorage.TryGetFirstCachedOperation() ?? throw new InvalidOperationException($"The very first cached operation to resend must be not null.");
                // Always takes the current head, so entries replay in stored order; an entry is
                // removed only after the service accepted it, and a failed one stays at the head
                // for the next attempt.
                do
                {
                    switch (operation.OperationType)
                    {
                        case CachedOperationType.Audit:
                            Log.Info($"{nameof(CacheService)}.{nameof(ResendCache)}. Trying to resend {nameof(Audit)} ({operation.Index}).");
                            // OperationData holds the operation as JSON and is read back as the
                            // type named by OperationType.
                            var cachedAudit = JsonHelper.DeserializeFromJson<Audit>(operation.OperationData);
                            try
                            {
                                EfstaAtService.CheckError(EfstaAtService.ResendAudit(cachedAudit).AuditC.Result);
                            }
                            catch (Exception e)
                            {
                                Log.Error($"{nameof(CacheService)}.{nameof(ResendCache)}. Resend {nameof(Audit)} ({operation.Index}) failed. {e.GetType().FullName}: {e.Message}");
                                CacheConnectionLost(nameof(ResendCache));
                                ScheduleResend(nameof(ResendCache));
                                return;
                            }
                            EfstaAtPlugin.DataStorage.RemoveCachedOperation(operation.Index);
                            Log.Info($"{nameof(CacheService)}.{nameof(ResendCache)}. Resend {nameof(Audit)} ({operation.Index}) completed.");
                            break;
                        case CachedOperationType.Configuration:
                            Log.Info($"{nameof(CacheService)}.{nameof(ResendCache)}. Trying to resend {nameof(Configuration)} ({operation.Index}).");
                            var cachedConfiguration = JsonHelper.DeserializeFromJson<Configuration>(operation.OperationData);
                            try
                            {
                                EfstaAtService.CheckError(EfstaAtService.Reconfigure(cachedConfiguration).Result);
                            }
                            catch (Exception e)
                            {
                                Log.Error($"{nameof(CacheService)}.{nameof(ResendCache)}. Resend {nameof(Configuration)} ({operation.Index}) failed. {e.GetType().FullName}: {e.Message}");
                                CacheConnectionLost(nameof(ResendCache));
                                ScheduleResend(nameof(ResendCache));
                                return;
                            }
                            EfstaAtPlugin.DataStorage.RemoveCachedOperation(operation.Index);
                            Log.Info($"{nameof(CacheService)}.{nameof(ResendCache)}. Resend {nameof(Configuration)} ({operation.Index}) completed.");
                            break;
                        default:
                            // Throws with no retry scheduled, leaving the entry queued.
                            throw new InvalidEnumArgumentException(nameof(CachedOperationEntityItem.OperationType), (int)operation.OperationType, typeof(CachedOperationType));
                    }

                    operation = EfstaAtPlugin.DataStorage.TryGetFirstCachedOperation();
                } while (operation != null);

                // If SyncEnded fails after a full drain, the queue becomes ConnectionLost then
                // SyncEnded, so the next replay sends SyncStarted, both queued audits, and then a
                // new SyncEnded.
                var syncEnded = Factory.CreateAudit(AuditEvent.SyncEnded);
                try
                {
                    EfstaAtService.CheckError(EfstaAtService.ResendAudit(syncEnded).AuditC.Result);
                }
                catch (Exception e)
                {
                    Log.Error($"{nameof(CacheService)}.{nameof(ResendCache)}. Send Audit (SyncEnded) failed. {e.GetType().FullName}: {e.Message}");
                    CacheConnectionLost(nameof(ResendCache));
                    Log.Info($"{nameof(CacheService)}.{nameof(ResendCache)}. Cache Audit (SyncEnded).");
                    EfstaAtPlugin.DataStorage.CacheOperation(syncEnded);
                    ScheduleResend(nameof(ResendCache));
                    return;
                }
            }
        }

        /// <summary>
        /// The method name only labels the log line; the new ConnectionLost audit is always
        /// appended to the end of the queue.
        /// </summary>
        private void CacheConnectionLost([CallerMemberName] string methodName = null)
        {
            Log.Info($"{nameof(CacheService)}.{methodName}. Cache Audit (ConnectionLost).");
            var audit = Factory.CreateAudit(AuditEvent.ConnectionLost);
            EfstaAtPlugin.DataStorage.CacheOperation(audit);
        }

        private void ScheduleResend([CallerMemberName] string methodName = null)
        {
            Log.Info($"{nameof(CacheService)}.{methodName}. Schedule {nameof(CheckConnectionAndResendCache)}...");
            // Each call starts its own delayed retry; the task is not kept, so it can only be
            // stopped through cts.
            Task.Delay(checkPeriod, cts.Token)
                .ContinueWith(_ => CheckConnectionAndResendCache(), TaskContinuationOptions.OnlyOnRanToCompletion)
                .RethrowExceptionToMainThread();
        }

        /// <summary>
        /// Only cancels future retries; a replay already in progress runs on until it would
        /// schedule the next one.
        /// </summary>
        public void Dispose()
        {
            cts.Cancel();
        }
    }
}
