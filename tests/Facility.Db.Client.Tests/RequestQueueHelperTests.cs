/*
 * Runs RequestQueueHelper jobs against a local FacilityDbServer. The constructor starts the server
 * and points FdbApiClientFactory.Backend at it. It also registers test licence credentials and a
 * RequestQueue stored in a LiteDB file in a temp directory, both in the process-wide
 * SimpleIoc.Default. Tests await the helper's tasks, always bounded by a timeout, then check the
 * server's stored content or mails and the queue's entries. Dispose stops the queue before the
 * server and the directory go away.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common.Util;
using Facility.Db.Client.Api;
using Facility.Db.Client.Queue;
using Facility.Db.Client.Util;
using FacilityDb;
using GalaSoft.MvvmLight.Ioc;
using Xunit;

namespace Facility.Db.Client.Tests;

/// <summary>
/// The FDB jobs as the app runs them: a <see cref="RequestQueueHelper"/> on the shared <see cref="RequestQueue"/>
/// against the facility-database stand-in. The tests start behind the licence check: the credentials a licence would
/// give are a certificate made here.
/// </summary>
public sealed class RequestQueueHelperTests : IDisposable
{
    /// <summary>
    /// Every helper in these tests uses this one connection id.
    /// </summary>
    private const string CONNECTION_ID = "connection-1";
    /// <summary>
    /// Bounds every await, so a request that never finishes fails the test instead of hanging it.
    /// </summary>
    private static readonly TimeSpan TIMEOUT = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Created at once with a unique name. It holds the queue database and the generated .ibnz
    /// files.
    /// </summary>
    private readonly DirectoryInfo _directory = Directory.CreateTempSubdirectory("fdb-tests-");
    private readonly FacilityDbServer _server = new();
    /// <summary>
    /// Not readonly, because the restart test replaces the queue with a new one on the same file.
    /// </summary>
    private RequestQueue _queue;

    public RequestQueueHelperTests()
    {
        // The server is started first, so BaseUrl is set when the backend is built from it.
        _server.Start();
        // Backend is static and shared by all tests. Each constructor resets it; the service-down
        // test overrides it afterwards.
        FdbApiClientFactory.Backend = new FdbBackend("STAND-IN", _server.BaseUrl);
        // SimpleIoc.Default lives for the whole process. Unregistering first replaces any
        // registration left by an earlier test instance.
        SimpleIoc.Default.Unregister<IFdbLicenseCredentials>();
        SimpleIoc.Default.Register<IFdbLicenseCredentials>(() => new TestLicenseCredentials());
        _queue = OpenQueue();
    }

    public void Dispose()
    {
        // The queue is disposed before the directory is deleted, so the database file is released.
        // The recursive delete removes it together with the generated archives.
        _queue.Dispose();
        SimpleIoc.Default.Unregister<IRequestQueue>();
        _server.Dispose();
        _directory.Delete(true);
    }

    [Fact]
    public async Task IbnzUploadIsStoredAndASecondUploadAlreadyExists()
    {
        // The archive's metadata names facility F-1, under which the server stores the upload.
        string path = WriteIbnz("facility.ibnz", facilityId: "F-1");
        // The server is checked under this id, computed from the same file bytes the helper
        // uploads.
        string contentId = ContentUuidGenerator.CreateContentUuid(File.ReadAllBytes(path)).ToString();
        // Processing starts before anything is enqueued, so each request is sent as soon as it is
        // queued.
        _queue.StartProcessing();
        using var helper = new RequestQueueHelper(CONNECTION_ID);

        FdbApiUploadResponse first = await helper.PutContentAsync(path, ContentType.IbnZipArchive, true).WaitAsync(TIMEOUT);
        // Uploading the same file again returns AlreadyExists, not a second Success.
        FdbApiUploadResponse second = await helper.PutContentAsync(path, ContentType.IbnZipArchive, true).WaitAsync(TIMEOUT);

        Assert.Equal(UploadResultCode.Success, first.ResultCode);
        Assert.True(_server.HasContent("F-1", 0, contentId));
        Assert.Equal(UploadResultCode.AlreadyExists, second.ResultCode);
        // Both queued entries end up Completed, including the one that reported AlreadyExists.
        Assert.All(_queue.GetCurrentQueue(), x => Assert.Equal(FdbRequestStatus.Completed, x.Status));
    }

    [Fact]
    public async Task LegacyMailsAndLastIbnRequestAreSent()
    {
        _queue.StartProcessing();
        using var helper = new RequestQueueHelper(CONNECTION_ID);

        FdbApiUploadResponse ibn = await helper.PutLegacyIbnAsync("plant.ibn", [1, 2, 3]).WaitAsync(TIMEOUT);
        FdbApiUploadResponse logs = await helper.PutLegacyErrorLogsAsync("errors.fpr", [4, 5]).WaitAsync(TIMEOUT);
        FdbApiResponse last = await helper.RequestLastLegacyIbnAsync("C-1", "F-1").WaitAsync(TIMEOUT);

        Assert.Equal(UploadResultCode.Success, ibn.ResultCode);
        Assert.Equal(UploadResultCode.Success, logs.ResultCode);
        Assert.True(last.IsSuccess);
        // Each request produces one mail, in the order sent. The client id user-1 comes from
        // TestLicenseCredentials.
        Assert.Equal(["ibn plant.ibn user-1", "logs errors.fpr user-1", "ibn-request C-1 user-1"],
                     _server.Mails.Select(x => $"{x.Kind} {x.Subject} {x.ClientId}"));
    }

    [Fact]
    public async Task WithTheServiceDownTheRequestStaysPendingUntilAbandoned()
    {
        // Replaces the backend for this test only with a loopback port where nothing listens, so
        // every send fails to connect.
        FdbApiClientFactory.Backend = new FdbBackend("DOWN", $"http://127.0.0.1:{GetUnusedPort()}/");
        var noInternet = new TaskCompletionSource();
        // The handler is attached before StartProcessing, so the first NoInternet report cannot be
        // missed.
        _queue.OnStateChanged += (_, e) =>
        {
            if (e.State == RequestQueueState.NoInternet)
            {
                // TrySetResult tolerates the state being reported more than once.
                noInternet.TrySetResult();
            }
        };
        _queue.StartProcessing();
        using var helper = new RequestQueueHelper(CONNECTION_ID);

        Task<FdbApiUploadResponse> upload = helper.PutLegacyIbnAsync("plant.ibn", [1, 2, 3]);
        await noInternet.Task.WaitAsync(TIMEOUT);

        Assert.False(upload.IsCompleted);
        // The failed request is kept in the queue as Pending instead of being dropped or marked
        // failed.
        Assert.Equal(FdbRequestStatus.Pending, Assert.Single(_queue.GetCurrentQueue()).Status);
        helper.AbandonRequests();
        // AbandonRequests ends the helper's wait with RequestAbandonedException, even though the
        // request never completed.
        await Assert.ThrowsAsync<RequestAbandonedException>(() => upload.WaitAsync(TIMEOUT));
    }

    [Fact]
    public async Task PendingRequestIsProcessedAfterARestartOnTheSameFile()
    {
        using (var helper = new RequestQueueHelper(CONNECTION_ID))
        {
            // The queue is not started yet, so this request is only stored. Abandoning it ends the
            // wait but leaves the stored entry in place.
            Task<FdbApiResponse> wait = helper.RequestLastLegacyIbnAsync("C-2");
            helper.AbandonRequests();
            await Assert.ThrowsAsync<RequestAbandonedException>(() => wait.WaitAsync(TIMEOUT));
        }

        _queue.Dispose();
        // The new queue opens the same database file, so it finds the request stored by the old
        // one.
        _queue = OpenQueue();
        var processed = new TaskCompletionSource<RequestProcessedEventArgs>();
        // Attached before StartProcessing, so the first processed request is captured.
        _queue.OnRequestProcessed += (_, e) => processed.TrySetResult(e);
        _queue.StartProcessing();

        RequestProcessedEventArgs result = await processed.Task.WaitAsync(TIMEOUT);
        Assert.True(result.Response!.IsSuccess);
        // After the restart, the single entry is the old request, now Completed.
        Assert.Equal(FdbRequestStatus.Completed, Assert.Single(_queue.GetCurrentQueue()).Status);
        Assert.Contains(_server.Mails, x => x.Kind == "ibn-request" && x.Subject == "C-2");
    }

    [Fact]
    public async Task ARequestProcessedBeforeEnqueueReturnsStillEndsTheWait()
    {
        // The queue is started from the queue-changed event of the Enqueue itself and finishes the request
        // before Enqueue returns to the helper.
        var processed = new TaskCompletionSource();
        // Interlocked.Exchange returns the old value, so only the first queue-changed event starts
        // the queue and blocks. Later events, such as the status changes during processing, pass
        // straight through.
        int started = 0;
        _queue.OnRequestProcessed += (_, _) => processed.TrySetResult();
        _queue.OnRequestQueueChanged += (_, _) =>
        {
            if (Interlocked.Exchange(ref started, 1) == 0)
            {
                _queue.StartProcessing();
                // Blocking here keeps Enqueue from returning until the request is done, so the
                // helper's wait begins after completion.
                processed.Task.Wait(TIMEOUT);
            }
        };
        using var helper = new RequestQueueHelper(CONNECTION_ID);

        // The helper must still end its wait with the result that was already delivered.
        FdbApiUploadResponse ibn = await helper.PutLegacyIbnAsync("plant.ibn", [1, 2, 3]).WaitAsync(TimeSpan.FromSeconds(5));

        Assert.Equal(UploadResultCode.Success, ibn.ResultCode);
    }

    [Fact]
    public async Task DequeueRemovesAPendingRequestAndCancelsAFinishedOne()
    {
        using var helper = new RequestQueueHelper(CONNECTION_ID);
        // The queue is not started, so this request stays Pending. Its task is discarded.
        _ = helper.PutLegacyIbnAsync("pending.ibn", [1]);
        SerializedRequest pending = Assert.Single(_queue.GetCurrentQueue());

        // Dequeue on a pending entry removes it from the queue entirely.
        _queue.Dequeue(pending);
        Assert.Empty(_queue.GetCurrentQueue());

        _queue.StartProcessing();
        await helper.PutLegacyIbnAsync("sent.ibn", [1]).WaitAsync(TIMEOUT);
        // Dequeue on a finished entry keeps it and only marks it Cancelled.
        _queue.Dequeue(Assert.Single(_queue.GetCurrentQueue()));
        Assert.Equal(FdbRequestStatus.Cancelled, Assert.Single(_queue.GetCurrentQueue()).Status);
    }

    private RequestQueue OpenQueue()
    {
        // All tests, and the reopened queue, use the same fdb.db path. That shared path is what
        // lets a restart find earlier requests.
        var queue = new RequestQueue(new LiteDbConnectionString(Path.Combine(_directory.FullName, "fdb.db"), false, true, "test-password"));
        // Replaces any earlier queue registration with this instance.
        SimpleIoc.Default.Unregister<IRequestQueue>();
        SimpleIoc.Default.Register<IRequestQueue>(() => queue);
        return queue;
    }

    private string WriteIbnz(string name, string facilityId)
    {
        string path = Path.Combine(_directory.FullName, name);
        // The archive gets two entries: metadata.json with the export metadata including the
        // facility id, and a small binary config.bin.
        using (ZipArchive archive = ZipFile.Open(path, ZipArchiveMode.Create))
        {
            // The writer is disposed inside the archive's using block, so the entry is flushed
            // before the archive is closed.
            using (var writer = new StreamWriter(archive.CreateEntry("metadata.json").Open(), Encoding.UTF8))
            {
                writer.Write($$"""{"_Type":"FileExportMetaData","ExportTimeStamp":"2024-05-01T10:00:00Z","JobNumber":"J-7","CustomerData":{"_Type":"CustomerData","CustomerId":"C-1"},"FacilityId":"{{facilityId}}","BelsaviaId":"B-1"}""");
            }

            using Stream config = archive.CreateEntry("config.bin").Open();
            config.Write([1, 2, 3, 4]);
        }

        return path;
    }

    private static int GetUnusedPort()
    {
        // Port 0 lets the operating system pick a free port. The listener is stopped right away,
        // so connections to that port are refused.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    /// <summary>
    /// What the app hands over once a connection's licence has been accepted: a client certificate and its user.
    /// </summary>
    private sealed class TestLicenseCredentials : IFdbLicenseCredentials
    {
        public X509Certificate2 GetClientCertificateForLoginLicense(string id)
        {
            // A new self-signed client certificate is made on each call, valid from yesterday to
            // tomorrow. The id is ignored.
            using var key = RSA.Create(2048);
            var request = new CertificateRequest("CN=fdb-test-client", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return request.CreateSelfSigned(DateTimeOffset.Now.AddDays(-1), DateTimeOffset.Now.AddDays(1));
        }

        /// <summary>
        /// The user "user-1" returned here shows up as the client id in the server's mails.
        /// </summary>
        public LegacyClientInfo GetLegacyClientInfoForLoginLicense(string id) => new("Test", "user-1", "Client");

        public string GetLegacyResponseEmailAddress(string id) => "user-1@example.invalid";
    }
}
