/*
 * Holds one shared event loop scheduler, created once when the class is initialized.
 */
using System.Reactive.Concurrency;
using System.Reactive.Subjects;

namespace Common.Rx;

public static class Schedulers
{
    public static IScheduler DefaultEventLoopScheduler { get; } = new EventLoopScheduler();
}
