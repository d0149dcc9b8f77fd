/*
 * Tests the REST client against a RestControllerStub that xUnit starts before each test and
 * disposes after it. Certificate pinning is checked by swapping the certificate the validator
 * trusts on the same API object. Calls with a rejected token must report NotLoggedIn and post an
 * auth-error event to the context manager. A refused time set must not change the stored time
 * difference.
 */
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using Communication.Common.Api.Requests;
using Communication.Common.Api.Requests.System;
using Communication.Common.Client;
using Communication.REST.RestApi;
using Communication.REST.RestApi.Shared;
using Communication.REST.RestApi.v1_0_0.Generated.Api;
using Communication.REST.RestApi.v1_0_0.Generated.Client;
using Communication.REST.Security;
using Communication.REST.State;
using Communication.REST.State.States;
using Stubs.RestController;
using Xunit;

namespace Communication.REST.Tests;

/// <summary>
/// The REST layer against the stand-in: certificate pinning and the handling of refused calls.
/// </summary>
public class RestApiTests : IAsyncLifetime
{
    private readonly RestControllerStub _controller = new();

    /// <summary>
    /// The stub's port is read on each access, so the path uses the port the started server listens
    /// on.
    /// </summary>
    private string BasePath => $"https://127.0.0.1:{_controller.Port}/api/v1";

    public Task InitializeAsync() => _controller.StartAsync();

    public async Task DisposeAsync() => await _controller.DisposeAsync();

    [Fact]
    public async Task PinnedCertificate_IsAccepted_AndAChangedOneIsRefused()
    {
        // The validator's callback is put into the client configuration. Changing the trusted
        // certificate later affects the same API object.
        var validator = new RemoteCertificateValidator(null);
        bool wasRefused = false;
        validator.OnCertificateError += (_, _) => wasRefused = true;
        var api = new SystemApi(new Configuration { BasePath = BasePath, RemoteCertificateValidationCallback = validator.ServerCertificateValidationCallback });

        // With the stub's own certificate pinned, the version call succeeds and reports "1.0.0".
        validator.SetTrustedCertificate(_controller.Certificate);
        Assert.Equal("1.0.0", (await api.GetVersionsAsync()).RestApiVersion);
        Assert.False(wasRefused);

        using X509Certificate2 otherCertificate = CreateCertificate();
        // After the pin moves to a freshly made certificate, the stub's certificate no longer
        // matches. The call fails with ErrorCode 0, which shows no HTTP status came back, and the
        // error event fires.
        validator.SetTrustedCertificate(otherCertificate);
        ApiException e = await Assert.ThrowsAsync<ApiException>(() => api.GetVersionsAsync());
        Assert.Equal(0, e.ErrorCode);
        Assert.True(wasRefused);
    }

    [Fact]
    public void RequestWithoutValidSession_IsNotLoggedIn_AndAsksTheStateMachineToReconnect()
    {
        var context = new Context(null);
        var manager = new RecordingContextManager();
        context.SetContextManager(manager);
        // The stub rejects "expired-token", so every request made through this API lacks a valid
        // session.
        IRestApi api = RestApiFactory.GetApi(new Version(1, 0, 0), new ApiConfiguration(BasePath, "expired-token"), context);

        GetSystemDateTimeResponse response = api.ProcessRequest(new GetSystemDateTimeRequest());

        Assert.Equal(ResponseState.StatusCode.NotLoggedIn, response.StatusCode);
        // Exactly one event, RestApiAuthError, is posted for the refused call.
        Assert.Equal(new[] { Event.RestApiAuthError }, manager.Events);
    }

    [Fact]
    public void RefusedSetOfTheSystemTime_KeepsTheTimeDifference()
    {
        var context = new Context(null);
        context.SetContextManager(new RecordingContextManager());
        context.RestApiImpl = RestApiFactory.GetApi(new Version(1, 0, 0), new ApiConfiguration(BasePath, "expired-token"), context);
        // The endpoint is the stub's loopback port. SetSystemTime makes the time-sync step try to
        // write the controller's clock.
        ConnectArguments arguments = new IpEndPointConnectArgumentsBuilder(BoilerControllerType.Unknown, Communication.Common.Data.Language.English, new IPEndPoint(IPAddress.Loopback, _controller.Port))
            .SetSynchronizeTime(ConnectArguments.TimeSyncOption.SetSystemTime)
            .Build();
        // TimeDifference is static, so it is set here to a non-zero value. That way an unchanged
        // value can be told apart from a reset.
        Context.TimeDifference = TimeSpan.FromSeconds(5);

        // The step still reports Success although the stub refuses the set; the assertion after it
        // checks that TimeDifference stays at 5 s.
        Assert.Equal(ConnectResultCode.Success, new TimeSyncState(arguments, context).Synchronize());
        Assert.Equal(TimeSpan.FromSeconds(5), Context.TimeDifference);
    }

    private static X509Certificate2 CreateCertificate()
    {
        using RSA key = RSA.Create(2048);
        var request = new CertificateRequest("CN=127.0.0.1", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        return request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
    }

    /// <summary>
    /// Derives from InitialConnectState only to call its time-sync step on its own, with no
    /// cancellation.
    /// </summary>
    private sealed class TimeSyncState(ConnectArguments arguments, Context context) : InitialConnectState(arguments, context, CancellationToken.None)
    {
        public ConnectResultCode Synchronize() => ConnectSynchronizeTime(arguments, null, CancellationToken.None);
    }

    private sealed class RecordingContextManager : IContextManager
    {
        public List<Event> Events { get; } = new();

        /// <summary>
        /// Records every posted event in order and reports it as accepted.
        /// </summary>
        public bool PostEvent(Event eventToPost)
        {
            Events.Add(eventToPost);
            return true;
        }

        public void ReportResponseStatusCode(ResponseState.StatusCode responseStatusCode)
        {
        }
    }
}
