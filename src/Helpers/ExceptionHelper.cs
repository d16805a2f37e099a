/*
 * Lets a failure in a background task surface on the plugin's main synchronization context instead
 * of being lost.
 */
using System;
using System.Runtime.ExceptionServices;
using System.Threading.Tasks;

namespace Brarovo.Front.Api.EfstaAt.Helpers
{
    internal static class ExceptionHelper
    {
        private static void RethrowExceptionToMainThread(AggregateException aggregateException)
        {
            if (aggregateException == null)
                return;

            // GetBaseException unwraps the aggregate to its innermost exception, and capturing it
            // keeps the original stack trace when Throw raises it again inside the posted
            // callback.
            var dispatchInfo = ExceptionDispatchInfo.Capture(aggregateException.GetBaseException());
            EfstaAtPlugin.MainSynchronizationContext.Post(ex => ((ExceptionDispatchInfo)ex).Throw(), dispatchInfo);
        }

        //выбрасывает главному потоку исключения невыполненных тасков, чтобы РМС мог перхватить и отобразить ошибку
        internal static void RethrowExceptionToMainThread(this Task task) 
            => task.ContinueWith(failedTask => RethrowExceptionToMainThread(failedTask.Exception), TaskContinuationOptions.OnlyOnFaulted);
    }
}
