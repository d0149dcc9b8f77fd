/*
 * Round-trip and behaviour tests for helpers in Common.Util. They cover AES string encryption with
 * a fixed key, numbering of taken file names in a temporary directory, and SafeDispose swallowing
 * a throwing dispose. The last test checks that the Latest operator drops values that queued while
 * the observer was blocked.
 */
using System.Reactive.Subjects;
using Common.Util;
using Xunit;

namespace Common.Tests;

public class UtilTests
{
    [Fact]
    public void AesOperation_DecryptGivesBackWhatWasEncrypted()
    {
        const string key = "0123456789abcdef0123456789abcdef";

        var encrypted = AesOperation.EncryptString(key, "<ComputerInfo>Ä</ComputerInfo>");

        Assert.NotEqual("<ComputerInfo>Ä</ComputerInfo>", encrypted);
        Assert.Equal("<ComputerInfo>Ä</ComputerInfo>", AesOperation.DecryptString(key, encrypted));
    }

    [Fact]
    public void FileUtils_NextAvailableFilenameNumbersTakenNames()
    {
        var dir = Directory.CreateTempSubdirectory().FullName;
        try
        {
            var path = Path.Combine(dir, "export.csv");
            // A name not yet on disk comes back unchanged.
            Assert.Equal(path, FileUtils.NextAvailableFilename(path));

            File.WriteAllText(path, "x");
            File.WriteAllText(Path.Combine(dir, "export (1).csv"), "x");
            // With export.csv and export (1).csv present, the first free number is 2.
            Assert.Equal(Path.Combine(dir, "export (2).csv"), FileUtils.NextAvailableFilename(path));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void SafeDispose_SwallowsTheExceptionOfDispose()
    {
        var failing = System.Reactive.Disposables.Disposable.Create(() => throw new InvalidOperationException());

        // Passes only if the InvalidOperationException thrown by the disposable does not escape
        // SafeDispose.
        failing.SafeDispose(cause: "test");
    }

    [Fact]
    public async Task Latest_DropsValuesThatWaitedWhileTheObserverWasBusy()
    {
        var subject = new Subject<int>();
        var received = new List<int>();
        var firstStarted = new ManualResetEventSlim();
        var release = new ManualResetEventSlim();
        var completed = new TaskCompletionSource();

        using var subscription = subject.Latest(1).Subscribe(
            x =>
            {
                received.Add(x);
                firstStarted.Set();
                release.Wait();
            },
            () => completed.SetResult());

        subject.OnNext(1);
        firstStarted.Wait();
        // Value 1 holds the observer until release, and 2 and 3 arrive in the meantime; only 3,
        // the newest, is delivered once the observer is free.
        subject.OnNext(2);
        subject.OnNext(3);
        release.Set();
        subject.OnCompleted();
        await completed.Task.WaitAsync(TimeSpan.FromSeconds(10));

        Assert.Equal(new[] { 1, 3 }, received);
    }
}
