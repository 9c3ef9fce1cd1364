/*
 * Computes retry delays that double with each attempt up to a ceiling.
 */
namespace TELMEVO.ModuleTriggerEngine.Policies
{
    public static class NsqEventRetryPolicy
    {
        /// <summary>
        /// Exponential backoff: BaseDelaySeconds * 2^(attempt-1),
        /// capped at MaxDelaySeconds.
        /// </summary>
        public static TimeSpan ExponentialBackoff(
            int attempt, int baseSeconds, int maxSeconds)
        {
            // Attempts below 1 count as the first attempt. For example, base 5 at attempt 4 gives
            // 40 seconds, which max 30 caps to 30.
            var exp = baseSeconds * Math.Pow(2, Math.Max(0, attempt - 1));
            return TimeSpan.FromSeconds(Math.Min(exp, maxSeconds));
        }
    }
}
