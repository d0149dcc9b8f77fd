using System;
using System.Threading;
using Logging;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Configuration;
using Visualization.App.ViewModel.SubContent.Diagnosis;
using Visualization.App.ViewModel.SubContent.Home;
using Visualization.App.ViewModel.SubContent.InputOutput;
using Visualization.App.ViewModel.SubContent.TrendSystem;
using log4net;

namespace Visualization.App.ViewModel.SubContent.Caching;

/// <summary>
/// Cache manager to handle the caching of the `sub-content` view models (the view model of the actual tab content).
/// 
/// Purpose of the caching is to avoid recreating a view model every time to user opens a tab again, while still thinking
/// that future accesses will lead to the same tab and maybe to the same content (of course this assumption is wrong in
/// some cases).<br/>
/// How it works: underlying the manager has different caches with an attached timer; once an entry has been cached its
/// time starts running; if the time elapses before the user opens the tab again the cache entry is cleared e.g. the
/// 'former'/'old' view model is destroyed. In case the user opens the tab again (= accesses the cache) in time the data
/// is provided from the cache and the timer is stopped. After the content becomes visible the respective view model can
/// be cached to facilitate a potential future access.<br/>
/// This cache manager is implemented for the following view models:<br/>
///  - <see cref="HomeSubContentViewModel"/><br/>
///  - <see cref="TrendSystemSubContentViewModel"/><br/>
///  - <see cref="ComponentsSubContentViewModel"/><br/>
///  - <see cref="DiagnosisSubContentViewModel"/><br/>
///  - <see cref="InputOutputDiagnosisSubContentViewModel"/><br/>
///  - <see cref="ConfigurationSubContentViewModel"/>
/// </summary>
internal sealed class SubContentViewModelCacheManager : IDisposable
{
    /// <summary>
    /// Time during which caches are kept alive in ms. 2min
    /// </summary>
    private const int CACHE_TIME_DEFAULT = 2 * 60 * 1000;

    /// <summary>
    /// Time during which caches for the <see cref="TrendSystemSubContentViewModel"/> are kept alive in ms. 15min
    /// </summary>
    private const int CACHE_TIME_TREND_SYSTEM_VIEW_MODEL = 15 * 60 * 1000;

    private readonly CacheObject<HomeSubContentViewModel> _homeSubContentCacheObject;

    private readonly CacheObject<TrendSystemSubContentViewModel> _trendSubContentCacheObject;

    private readonly CacheObject<ComponentsSubContentViewModel> _componentsSubContentCacheObject;

    private readonly CacheObject<DiagnosisSubContentViewModel> _diagnosisSubContentCacheObject;

    private readonly CacheObject<InputOutputDiagnosisSubContentViewModel> _ioDiagnosisSubContentCacheObject;

    private readonly CacheObject<ConfigurationSubContentViewModel> _configurationSubContentCacheObject;

    /// <summary>
    /// Set to null on Dispose, so callbacks from timers that are still running find nothing to
    /// notify.
    /// </summary>
    private ICacheExpiredCallback? _callback;

    private bool _isDisposed;

    /// <summary>
    /// Constructs the cache manager. Note that the cache manager has to be disposed at deconstruction.
    /// </summary>
    /// <param name="callback">
    /// Callback that gets called in case a cache entry is cleared (e.g. the time ran out, and the cache was cleared).
    /// The callback is necessary as this class is intended to be used as a composite which means that you need to
    /// handle the dispose of the cached view-models yourself!
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="callback"/> was null.
    /// </exception>
    public SubContentViewModelCacheManager(ICacheExpiredCallback callback)
    {
        _callback = callback ?? throw new ArgumentNullException(nameof(callback), "You need to provide a cache expired callback!");

        _homeSubContentCacheObject = new CacheObject<HomeSubContentViewModel>();

        _trendSubContentCacheObject = new CacheObject<TrendSystemSubContentViewModel>();

        _componentsSubContentCacheObject = new CacheObject<ComponentsSubContentViewModel>();

        _diagnosisSubContentCacheObject = new CacheObject<DiagnosisSubContentViewModel>();

        _ioDiagnosisSubContentCacheObject = new CacheObject<InputOutputDiagnosisSubContentViewModel>();

        _configurationSubContentCacheObject = new CacheObject<ConfigurationSubContentViewModel>();
    }

    /// <summary>
    /// Caches the provided <paramref name="subContentViewModel"/> and starts the internal timer so that it can
    /// be accessed later on (with <see cref="TryGetCachedInstanceAndDisableTimer(out HomeSubContentViewModel)"/>). </summary>
    /// <param name="subContentViewModel">
    /// View model to be cached.
    /// </param>
    /// <param name="doKeepAlive">
    /// Passed to an internal variable that is used by the dispose and cache expired callback mechanism to determine
    /// whether or not this view model will be destroyed when the cache time has elapsed.
    /// NOTE: only really useful in special use cases i.e. the trend-system view model which needs to run in the
    /// background without the user ever seeing it.
    /// </param>
    /// <exception cref="ArgumentNullException">
    /// The <paramref name="subContentViewModel"/> was null.
    /// </exception>
    /// <exception cref="ArgumentException">
    /// The <paramref name="subContentViewModel"/> was of a not supported type.
    /// </exception>
    public void UpsertCachedInstance(
        TabSubContentViewModel subContentViewModel,
        bool doKeepAlive)
    {
        if (subContentViewModel is null)
        {
            throw new ArgumentNullException(nameof(subContentViewModel));
        }
        
        // Each supported type maps to its own single-slot entry; caching a second instance of a
        // type replaces the first without notifying the callback.
        switch (subContentViewModel)
        {
            case HomeSubContentViewModel homeViewModel:
                {
                    UpsertCachedInstance(_homeSubContentCacheObject, homeViewModel, CACHE_TIME_DEFAULT, doKeepAlive);

                    break;
                }

            // The trend system keeps a longer lifetime (15 min instead of 2 min).
            case TrendSystemSubContentViewModel trendViewModel:
                {
                    UpsertCachedInstance(_trendSubContentCacheObject, trendViewModel, CACHE_TIME_TREND_SYSTEM_VIEW_MODEL, doKeepAlive);

                    break;
                }

            case InputOutputDiagnosisSubContentViewModel ioDiagnosisVm:
                {
                    UpsertCachedInstance(_ioDiagnosisSubContentCacheObject, ioDiagnosisVm, CACHE_TIME_DEFAULT, doKeepAlive);

                    break;
                }

            case ComponentsSubContentViewModel componentsVm:
                {
                    UpsertCachedInstance(_componentsSubContentCacheObject, componentsVm, CACHE_TIME_DEFAULT, doKeepAlive);

                    break;
                }

            case DiagnosisSubContentViewModel diagnosisVm:
                {
                    UpsertCachedInstance(_diagnosisSubContentCacheObject, diagnosisVm, CACHE_TIME_DEFAULT, doKeepAlive);

                    break;
                }

            case ConfigurationSubContentViewModel configVm:
                {
                    UpsertCachedInstance(_configurationSubContentCacheObject, configVm, CACHE_TIME_DEFAULT, doKeepAlive);

                    break;
                }

            default:
                {
                    throw new ArgumentException("The view model type " + subContentViewModel.GetType().Name + " is not supported.");
                }
        }
    }

    /// <summary>
    /// Tries to get the specified cached view-model and stops the timer/the caching mechanism.
    /// IMPORTANT: The type specified with <paramref name="viewModel"/> must be the same as the one specified with the
    /// <paramref name="viewModel"/> in <see cref="UpsertCachedInstance"/>.
    /// </summary>
    /// <param name="viewModel">
    /// When the method returns, contains the respective cached obect, if it was already in the cache.
    /// </param>
    /// <returns>
    /// True, when the cache entry was available and present i.e. it was not destroyed in the meantime. Otherwise,
    /// false. When the method returns false the <paramref name="viewModel"/> is null.
    /// </returns>
    public bool TryGetCachedInstanceAndDisableTimer(out HomeSubContentViewModel? viewModel)
    {
        return TryGetCachedInstanceAndDisableTimer(_homeSubContentCacheObject, out viewModel);
    }

    /// <summary>
    /// /// Tries to get the specified cached view-model and stops the timer/the caching mechanism.
    /// IMPORTANT: The type specified with <paramref name="viewModel"/> must be the same as the one specified with the
    /// <paramref name="viewModel"/> in <see cref="UpsertCachedInstance"/>
    /// </summary>
    /// <param name="viewModel">
    /// When the method returns, contains the respective cached obect, if it was already in the cache.
    /// </param>
    /// <returns>
    /// True, when the cache entry was available and present i.e. it was not destroyed in the meantime. Otherwise,
    /// false. When the method returns false the <paramref name="viewModel"/> is null.
    /// </returns>
    public bool TryGetCachedInstanceAndDisableTimer(out TrendSystemSubContentViewModel? viewModel)
    {
        return TryGetCachedInstanceAndDisableTimer(_trendSubContentCacheObject, out viewModel);
    }

    /// <summary>
    /// /// Tries to get the specified cached view-model and stops the timer/the caching mechanism.
    /// IMPORTANT: The type specified with <paramref name="viewModel"/> must be the same as the one specified with the
    /// <paramref name="viewModel"/> in <see cref="UpsertCachedInstance"/>
    /// </summary>
    /// <param name="viewModel">
    /// When the method returns, contains the respective cached obect, if it was already in the cache.
    /// </param>
    /// <returns>
    /// True, when the cache entry was available and present i.e. it was not destroyed in the meantime. Otherwise,
    /// false. When the method returns false the <paramref name="viewModel"/> is null.
    /// </returns>
    public bool TryGetCachedInstanceAndDisableTimer(out ComponentsSubContentViewModel? viewModel)
    {
        return TryGetCachedInstanceAndDisableTimer(_componentsSubContentCacheObject, out viewModel);
    }

    /// <summary>
    /// /// Tries to get the specified cached view-model and stops the timer/the caching mechanism.
    /// IMPORTANT: The type specified with <paramref name="viewModel"/> must be the same as the one specified with the
    /// <paramref name="viewModel"/> in <see cref="UpsertCachedInstance"/>
    /// </summary>
    /// <param name="viewModel">
    /// When the method returns, contains the respective cached obect, if it was already in the cache.
    /// </param>
    /// <returns>
    /// True, when the cache entry was available and present i.e. it was not destroyed in the meantime. Otherwise,
    /// false. When the method returns false the <paramref name="viewModel"/> is null.
    /// </returns>
    public bool TryGetCachedInstanceAndDisableTimer(out DiagnosisSubContentViewModel? viewModel)
    {
        return TryGetCachedInstanceAndDisableTimer(_diagnosisSubContentCacheObject, out viewModel);
    }

    /// <summary>
    /// /// Tries to get the specified cached view-model and stops the timer/the caching mechanism.
    /// IMPORTANT: The type specified with <paramref name="viewModel"/> must be the same as the one specified with the
    /// <paramref name="viewModel"/> in <see cref="UpsertCachedInstance"/>
    /// </summary>
    /// <param name="viewModel">
    /// When the method returns, contains the respective cached obect, if it was already in the cache.
    /// </param>
    /// <returns>
    /// True, when the cache entry was available and present i.e. it was not destroyed in the meantime. Otherwise,
    /// false. When the method returns false the <paramref name="viewModel"/> is null.
    /// </returns>
    public bool TryGetCachedInstanceAndDisableTimer(out InputOutputDiagnosisSubContentViewModel? viewModel)
    {
        return TryGetCachedInstanceAndDisableTimer(_ioDiagnosisSubContentCacheObject, out viewModel);
    }

    /// <summary>
    /// /// Tries to get the specified cached view-model and stops the timer/the caching mechanism.
    /// IMPORTANT: The type specified with <paramref name="viewModel"/> must be the same as the one specified with the
    /// <paramref name="viewModel"/> in <see cref="UpsertCachedInstance"/>
    /// </summary>
    /// <param name="viewModel">
    /// When the method returns, contains the respective cached obect, if it was already in the cache.
    /// </param>
    /// <returns>
    /// True, when the cache entry was available and present i.e. it was not destroyed in the meantime. Otherwise,
    /// false. When the method returns false the <paramref name="viewModel"/> is null.
    /// </returns>
    public bool TryGetCachedInstanceAndDisableTimer(out ConfigurationSubContentViewModel? viewModel)
    {
        return TryGetCachedInstanceAndDisableTimer(_configurationSubContentCacheObject, out viewModel);
    }

    /// <summary>
    /// Drops every entry, including keep-alive ones, and hands each removed view model to the
    /// callback for disposal.
    /// </summary>
    public void InvalidateCaches()
    {
        DisposeCacheItem(_homeSubContentCacheObject);
        DisposeCacheItem(_trendSubContentCacheObject);
        DisposeCacheItem(_componentsSubContentCacheObject);
        DisposeCacheItem(_diagnosisSubContentCacheObject);
        DisposeCacheItem(_ioDiagnosisSubContentCacheObject);
        DisposeCacheItem(_configurationSubContentCacheObject);
    }

    /// <summary>
    /// The entry stays in the cache after retrieval; only its timer is removed, so the view model
    /// cannot expire while in use.
    /// </summary>
    private bool TryGetCachedInstanceAndDisableTimer<T>(CacheObject<T> cacheObject, out T? viewModel) where T : TabSubContentViewModel
    {
        if (_isDisposed || cacheObject is null)
        {
            viewModel = null;

            return false;
        }

        lock (cacheObject.SyncRoot)
        {
            viewModel = cacheObject.ViewModel;

            if (cacheObject.Timer is not null)
            {
                // Unsubscribed before Stop so that an expiry firing at this moment does not reach
                // the handler.
                cacheObject.Timer.Elapsed -= CacheExpiredTimerCallback!;

                cacheObject.Timer.Stop();

                cacheObject.Timer.Dispose();

                cacheObject.Timer = null;
            }
        }

        return viewModel is not null;
    }

    private void UpsertCachedInstance<T>(CacheObject<T> cacheObject, T viewModel, int keepAliveTimeMs, bool doKeepAlive) where T : TabSubContentViewModel
    {
        // Once disposed the view model is not stored, so the caller still owns it and must release
        // it.
        if (_isDisposed)
        {
            return;
        }

        lock (cacheObject.SyncRoot)
        {
            cacheObject.ViewModel = viewModel;
            cacheObject.DoKeepAlive = doKeepAlive;

            // An existing timer is removed when keep-alive is requested; otherwise it is reused
            // below and its expiry restarted.
            if (cacheObject.Timer is not null)
            {
                if ((doKeepAlive) || (viewModel is null))
                {
                    cacheObject.Timer.Elapsed -= CacheExpiredTimerCallback!;

                    cacheObject.Timer.Stop();

                    cacheObject.Timer.Dispose();

                    cacheObject.Timer = null;

                    return;
                }
            }

            if ((!doKeepAlive) && (viewModel is not null))
            {
                // A timer is created only for non-keep-alive entries; the entry itself is its
                // argument, so the callback knows which entry expired.
                cacheObject.Timer ??= new Common.Timer.TimerWithArgument(cacheObject);

                // The handler is subscribed anew here, and the keep-alive branch above is the only
                // place in this method that removes it, so reusing a timer adds a second
                // subscription.
                cacheObject.Timer.Elapsed += CacheExpiredTimerCallback!;

                // Fires once after the keep-alive time; the infinite period prevents repeats.
                // Upserting again pushes the expiry out by the full time.
                if (!cacheObject.Timer.StartOrUpdate(TimeSpan.FromMilliseconds(keepAliveTimeMs), Timeout.InfiniteTimeSpan))
                {
                    Logging.Logger.Default().Fatal($"Failed to update {nameof(SubContentViewModelCacheManager)} clean-up timer! {nameof(keepAliveTimeMs)}={keepAliveTimeMs}");
                }
            }
        }
    }

    /// <summary>
    /// Runs on a timer thread, so every change to the entry happens under its lock.
    /// </summary>
    private void CacheExpiredTimerCallback(object? sender, object? e)
    {
        if (_isDisposed)
        {
            return;
        }

        if (e is ICacheObject cacheObject)
        {
            CacheExpiredTimerCallbackLogic(cacheObject);

            return;
        }

        var log = Logging.Logger.Default();

        log.Error($"[{nameof(CacheExpiredTimerCallback)}] Not implemented for type '{e?.GetType().Name}'");
    }

    private void CacheExpiredTimerCallbackLogic(ICacheObject cacheObject)
    {
        TabSubContentViewModel? viewModel;

        lock (cacheObject.SyncRoot)
        {
            // The timer is one-shot, so it is released even for keep-alive entries.
            if (cacheObject.Timer is not null)
            {
                cacheObject.Timer.Elapsed -= CacheExpiredTimerCallback!;

                cacheObject.Timer.Stop();

                cacheObject.Timer.Dispose();

                cacheObject.Timer = null;
            }

            if (cacheObject.DoKeepAlive)
            {
                return;
            }

            viewModel = cacheObject.ViewModel;

            if (viewModel is null)
            {
                // - The view-model is null e.g. it was already destroyed. Possibly because the tab was opened and etc.
                return;
            }

            Logging.Logger.Default().Debug($"[{nameof(CacheExpiredTimerCallback)}] Sub-content view model ({viewModel.GetType().Name}) is outdated. Cleaning up cache.");

            // Cleared under the lock, but the callback is invoked outside it so disposal work does
            // not hold the entry lock.
            cacheObject.ViewModel = null;
        }

        if (_callback is null)
        {
            Logging.Logger.Default().Warn($"[{nameof(CacheExpiredTimerCallback)}] Callback was null.");

            return;
        }

        // This manager never disposes view models itself; the callback owns their destruction.
        _callback.OnSubContentViewModelCacheExpired(viewModel);
    }

    public void Dispose()
    {
        if (_isDisposed) return;

        // Set before invalidating, so timer callbacks that arrive meanwhile return early.
        _isDisposed = true;

        InvalidateCaches();

        // Cleared only after InvalidateCaches, which still needs the callback to release the
        // remaining view models.
        _callback = null;
    }

    private void DisposeCacheItem<T>(CacheObject<T> cacheObject) where T : TabSubContentViewModel
    {
        if (cacheObject is null)
        {
            return;
        }

        T? obj = null;

        lock (cacheObject.SyncRoot)
        {
            // Cleared so a keep-alive view model is released here like any other.
            cacheObject.DoKeepAlive = false;

            if (cacheObject.Timer is not null)
            {
                cacheObject.Timer.Elapsed -= CacheExpiredTimerCallback!;

                cacheObject.Timer.Stop();

                cacheObject.Timer.Dispose();

                cacheObject.Timer = null;
            }

            if (cacheObject.ViewModel is not null)
            {
                obj = cacheObject.ViewModel;

                cacheObject.ViewModel = null;
            }
        }

        if (obj is not null)
        {
            // Invoked outside the lock; a callback that is null after Dispose silently drops the
            // view model.
            _callback?.OnSubContentViewModelCacheExpired(obj);
        }
    }
}
