/*
 * Checks how the API client fails and retries: one call goes to a server that cannot be reached,
 * and the RetryOnUnavailable aspect is driven by hand against a target that fails a set number of
 * times.
 */
using System;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Proxy;
using NORRARO.WebAPI.Proxy.Exceptions;
using Xunit;

public class NoServerTests
{
    [Fact]
    public void CallWithServerDownEndsInConnectionFailed()
    {
        Environment.SetEnvironmentVariable("NORRARO_API_URL", "http://127.0.0.1:1/");
        var api = new APIClient();
        // Wait wraps the task's failure in an AggregateException; the inner APIClientException
        // carries the error code.
        var ex = Assert.Throws<AggregateException>(() => api.Public.GetUpdaterInfo("stable", "0", "2.0.3.0").Wait());
        Assert.Equal(APIErrors.CONNECTION_FAILED, Assert.IsType<APIClientException>(ex.InnerException).Error);
    }
}

/// <summary>The target of an intercepted call whose first calls fail as unavailable.</summary>
public class FlakyCall : PostSharp.Aspects.Internals.MethodBinding<System.Threading.Tasks.Task>
{
    public int Calls, Failures;
    /// <summary>
    /// Each call counts itself. The first Failures calls return a task faulted with UNAVAILABLE,
    /// and later calls complete.
    /// </summary>
    public override System.Threading.Tasks.Task Invoke(ref object instance, PostSharp.Aspects.Arguments arguments, object reserved) => ++Calls <= Failures
        ? System.Threading.Tasks.Task.FromException(new APIClientException(APIErrors.UNAVAILABLE))
        : System.Threading.Tasks.Task.CompletedTask;
}

public class RetryOnUnavailableTests
{
    [Fact]
    public void RetriesStopAtTheFirstCallThatIsNotUnavailable()
    {
        var call = new FlakyCall { Failures = 2 };
        var args = new PostSharp.Aspects.Internals.MethodInterceptionArgsImpl<System.Threading.Tasks.Task>(null, PostSharp.Aspects.Arguments.Empty) { TypedBinding = call };
        args.Proceed();
        new NORRARO.WebAPI.Proxy.Attributes.RetryOnUnavailable { MaxTries = 5 }.OnTaskFaulted((System.Threading.Tasks.Task)args.ReturnValue, args);
        // Proceed makes call 1, which fails. The retries then make call 2, which fails, and call
        // 3, which succeeds and stops them, below MaxTries 5.
        Assert.Equal(3, call.Calls);
    }
}
