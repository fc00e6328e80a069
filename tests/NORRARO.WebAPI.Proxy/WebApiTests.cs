/*
 * Runs the API client against an in-process stub web server and checks what each call sends and
 * how each answer or refusal is mapped. xUnit builds a new instance for every test, so each test
 * gets a fresh stub whose address goes into NORRARO_API_URL before the client is created. Received
 * records every request for the asserts, and Fails turns an expected APIClientException into its
 * error code.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using NORRARO.Shared.Config.Updater;
using NORRARO.WebAPI.Contracts;
using NORRARO.WebAPI.Contracts.DTO;
using NORRARO.WebAPI.Contracts.DTO.Requests;
using NORRARO.WebAPI.Contracts.DTO.Responses;
using NORRARO.WebAPI.Contracts.DTO.Responses.Premium;
using NORRARO.WebAPI.Contracts.DTO.Responses.Publisher;
using NORRARO.WebAPI.Contracts.DTO.Responses.Updater;
using NORRARO.WebAPI.Proxy;
using NORRARO.WebAPI.Proxy.Exceptions;
using Stubs.WebApi;
using Xunit;

public class WebApiTests : IDisposable
{
    private readonly WebApiServer server = new WebApiServer();
    private readonly APIClient api;

    public WebApiTests()
    {
        Environment.SetEnvironmentVariable("NORRARO_API_URL", server.BaseUrl);
        api = new APIClient();
    }

    public void Dispose() => server.Dispose();

    private static async Task<APIErrors> Fails(Func<Task> call) => (await Assert.ThrowsAsync<APIClientException>(call)).Error;

    [Fact]
    public async Task UpdaterInfoIsTheOneHeldForTheChannel()
    {
        // Channels are stored in upper case, while the client asks for beta.
        server.Updates["STABLE"] = new UpdateInfoDTO { VersionString = "2.0" };
        server.Updates["BETA"] = new UpdateInfoDTO { VersionString = "2.1", MobileVersions = { new UpdateMobileVersionDTO { System = UpdaterConfigModel.MobileOS.Android, DownloadLink = "apk" } } };

        var info = await api.Public.GetUpdaterInfo("beta", "custom", "2.0.3.0");
        Assert.Equal("2.1", info.VersionString);
        Assert.Equal("apk", info.MobileVersions.Single(m => m.System == UpdaterConfigModel.MobileOS.Android).DownloadLink);
        var sent = server.Received.Single();
        // The query as received holds channel and name in upper case and the client version
        // unchanged.
        Assert.Equal(new[] { "BETA", "CUSTOM", "2.0.3.0" }, new[] { sent.Query["channel"], sent.Query["name"], sent.Query["clientVersion"] });
        // Each request is expected to carry an API version.
        Assert.NotNull(sent.ApiVersion);

        // No update is held for nightly, and that comes back as SERVER_ERROR.
        Assert.Equal(APIErrors.SERVER_ERROR, await Fails(() => api.Public.GetUpdaterInfo("nightly", "0", "2.0.3.0")));
    }

    [Fact]
    public async Task AccountCallsMapEachAnswer()
    {
        // Registering this address must then fail with TAKEN.
        server.TakenEmails.Add("taken@example.com");

        var user = await api.Public.Register(new UserInfoDTO { Email = "new@example.com", Name = "N" }, "pw");
        Assert.Equal("new@example.com", user.Email);
        Assert.NotNull(user.UserID);
        // The password travels in the request body, separate from the user DTO the caller passed.
        Assert.Equal("pw", JsonConvert.DeserializeObject<RegistrationDTO>(server.Received.Last().Body).Password);
        Assert.Equal(APIErrors.TAKEN, await Fails(() => api.Public.Register(new UserInfoDTO { Email = "taken@example.com" }, "pw")));
        // An empty password is refused as an invalid model.
        Assert.Equal(APIErrors.InvalidModel, await Fails(() => api.Public.Register(new UserInfoDTO { Email = "x@example.com" }, "")));

        Assert.False(await api.Public.CheckIfEmailFree("new@example.com"));
        Assert.True(await api.Public.CheckIfEmailFree("free@example.com"));
        // ForgotPassword succeeds only for a known address.
        Assert.True(await api.Public.ForgotPassword("taken@example.com"));
        Assert.False(await api.Public.ForgotPassword("free@example.com"));
        Assert.Equal("free@example.com", JsonConvert.DeserializeObject<EmailDTO>(server.Received.Last().Body).Email);
    }

    [Fact]
    public async Task FreePromoIsTheRunningOneOrNone()
    {
        // With no promo set, the call returns null rather than failing.
        Assert.Null(await api.Secure.GetVridgeFreePromoInfo("en"));

        server.Promo = new FreePromoDTO { Description = "Free weekend", DateEnd = new DateTime(2030, 1, 1, 0, 0, 0, DateTimeKind.Utc) };
        var promo = await api.Secure.GetVridgeFreePromoInfo("en");
        Assert.Equal("Free weekend", promo.Description);
        // The two are compared in UTC, so a time-zone shift in the returned value does not fail
        // the check.
        Assert.Equal(server.Promo.DateEnd, promo.DateEnd.Value.ToUniversalTime());
        Assert.Equal("en", server.Received.Last().Query["lang"]);
    }

    [Fact]
    public async Task PublisherCallsSendWhatTheCodeSendsAndMapRefusals()
    {
        server.Publishers["pub"] = new List<PublisherGameHeaderDTO> { new PublisherGameHeaderDTO { Id = 7, Name = "Mine" } };
        server.Publishers["other"] = new List<PublisherGameHeaderDTO> { new PublisherGameHeaderDTO { Id = 8, Name = "Theirs" } };
        // The stub keys publishers by token, so pub owns game 7 but not game 8.
        api.Token = new LoginToken("pub", 3600, "publisher");

        Assert.Equal(7, (await api.Publisher.GetMyPublishedGames()).Games.Single().Id);
        Assert.Equal("Bearer pub", server.Received.Last().Authorization);
        // Asking for write access also creates the version set that the next two calls find.
        string sas = await api.Publisher.GetWriteAccessForGameVersionSet(7, "1.0");
        var asked = JsonConvert.DeserializeObject<WriteAccessForVersionSetDTO>(server.Received.Last().Body);
        Assert.Equal((7, "1.0"), (asked.GameId, asked.VersionName));
        Assert.Contains("sp=w", sas);
        Assert.Equal(new[] { "1.0" }, await api.Publisher.GetVersionSetsForGame(7));
        var grant = await api.Publisher.GetWriteAccessForGameVersionSetId(server.VersionSets.Single().Id);
        // Looking the set up by id returns the same game, version and SAS string as the first
        // grant.
        Assert.Equal((7, "1.0", sas), (grant.Game.Id, grant.VersionName, grant.SAS));
        Assert.Contains("sp=r", await api.Publisher.GetReadAccessForGameVersionSet(7, "1.0"));
        var manifest = new GameManifestDTO { GameId = 7, Version = "1.0", Name = "Mine" };
        await api.Publisher.BeginUpload(manifest);
        await api.Publisher.FinishUpload(manifest);
        Assert.Equal(new[] { "Publisher/BeginUpload", "Publisher/FinishUpload" }, server.Received.Skip(server.Received.Count - 2).Select(r => r.Path));
        Assert.Equal("Mine", JsonConvert.DeserializeObject<GameManifestDTO>(server.Received.Last().Body).Name);

        // Game 8 belongs to another publisher and game 9 to nobody. An empty version name maps to
        // the error as named, and read access to a version with no set is refused as unowned.
        Assert.Equal(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS, await Fails(() => api.Publisher.GetWriteAccessForGameVersionSet(8, "1.0")));
        Assert.Equal(APIErrors.API_ERR_NOBODY_OWNS_RESOURCE, await Fails(() => api.Publisher.GetWriteAccessForGameVersionSet(9, "1.0")));
        Assert.Equal(APIErrors.API_ERR_INVALID_STEAMID, await Fails(() => api.Publisher.GetWriteAccessForGameVersionSet(7, "")));
        Assert.Equal(APIErrors.API_ERR_NOBODY_OWNS_RESOURCE, await Fails(() => api.Publisher.GetReadAccessForGameVersionSet(7, "2.0")));
        // A second FinishUpload for the same manifest is refused as a server error.
        Assert.Equal(APIErrors.API_CONNECTION_SERVER_ERR, await Fails(() => api.Publisher.FinishUpload(manifest)));
        // A token with the user role is refused on publisher calls.
        api.Token = new LoginToken("user", 3600, "user");
        Assert.Equal(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS, await Fails(() => api.Publisher.GetMyPublishedGames()));
        Assert.Equal(APIErrors.API_ERR_PUBLISHER_INSUFFICIENT_RIGHTS, await Fails(() => api.Publisher.BeginUpload(manifest)));
    }
}
