/*
 * Retries an intercepted asynchronous call when its task fails with an APIClientException whose
 * error is UNAVAILABLE, waiting a fixed interval before each new call. PostSharp hands
 * OnTaskFaulted the failed task and the interception arguments, which are reused to invoke the
 * target method again.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using PostSharp.Aspects;
using NORRARO.WebAPI.Proxy.Exceptions;
using NORRARO.WebAPI.Contracts;

namespace NORRARO.WebAPI.Proxy.Attributes
{
    [Serializable]
    public class RetryOnUnavailable : MethodInterceptionAsyncAspect
    {
        public int IntervalSeconds { get; set; }
        public int MaxTries { get; set; }

        public override void OnTaskFaulted(Task precedingTask, MethodInterceptionArgs args)
        {
            // Check for Previous errors
            if (precedingTask.IsFaulted && precedingTask.Exception != null && precedingTask.Exception.InnerException != null)
            {
                // Fetch APIClientException of inner exception
                APIClientException curErr = precedingTask.Exception.InnerException as APIClientException;
                if (curErr != null)
                {
                    // Checks if API is Unavailable for whatever reason
                    if (curErr.Error == APIErrors.UNAVAILABLE)
                    {
                        // Runs up to MaxTries rounds, each sleeping and then invoking, until a call no
                        // longer fails as unavailable; a MaxTries of zero or less gives no retry, and an
                        // IntervalSeconds of 5 blocks this thread for 5000 ms per round.
                        for (int i = 0; i < MaxTries; i++)
                        {
                            // Sleep thread for IntervalSeconds times 1000 to get Milliseconds
                            Thread.Sleep(1000 * IntervalSeconds);

                            // Invoke the method again, and wait for its outcome
                            args.Proceed();
                            var retry = args.ReturnValue as Task;
                            try { retry?.Wait(); } catch (AggregateException) { }
                            if ((retry?.Exception?.InnerException as APIClientException)?.Error != APIErrors.UNAVAILABLE)
                                break;
                        }
                    }
                }
            }
        }
    }
}
