using NLog;
using System;
using System.Threading.Tasks;

namespace IncidentReporter.API.Helpers
{
    /// <summary>
    /// Starts fire-and-forget work on the thread pool; an exception that escapes the work is logged
    /// with its stack instead of going unobserved.
    /// </summary>
    public static class TracedTask
    {
        private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

        public static Task Run(Func<Task> work)
        {
            return Task.Run(async () =>
            {
                try
                {
                    await work().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "Background task failed.");
                }
            });
        }
    }
}
