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
        var ex = Assert.Throws<AggregateException>(() => api.Public.GetUpdaterInfo("stable", "0", "2.0.3.0").Wait());
        Assert.Equal(APIErrors.CONNECTION_FAILED, Assert.IsType<APIClientException>(ex.InnerException).Error);
    }
}
