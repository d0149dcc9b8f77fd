/*
 * Supplies the component list for the schema item editor and builds a selection item view model
 * for each value descriptor. Fetching resolves the schema model from the default IoC container,
 * looks up the schema source for the given id and awaits that source's available components.
 */
using System;
using System.Collections.Generic;
using System.Reactive.Disposables;
using System.Threading.Tasks;
using Communication.Common.Api.Requests.Components;
using Communication.Common.Caching;
using Communication.Common.Values;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using Visualization.App.Model.SystemSchema;
using Visualization.App.ViewModel.SubContent.Components;
using Visualization.App.ViewModel.SubContent.Components.Factory;

namespace Visualization.App.ViewModel.SubContent.Home.Schema;

/// <summary>
/// Implementation of <see cref="AbstractComponentsViewModelFactory"/> for the right sidebar in the <see cref="SchemaPageDetailsViewModel"/>
/// </summary>
internal class SchemaComponentViewModelFactory : AbstractComponentsViewModelFactory
{
	public SchemaComponentViewModelFactory(string sourceId, CacheKey cacheKey, ILog? log = null) : base(sourceId, cacheKey, log)
	{
	}
			
	/// <inheritdoc />
	protected override async Task<IReadOnlyCollection<Component>?> FetchComponentsAsync(string sourceId, ComponentsUseCase useCase)
	{
		if (string.IsNullOrEmpty(sourceId))
		{
			throw new ArgumentNullException(nameof(sourceId), "Source ID was null or empty.");
		}

		// Only the SchemaItemEditor use case is accepted; any other use case throws instead of
		// returning components built for the wrong context.
		if (useCase != ComponentsUseCase.SchemaItemEditor)
		{
			throw new InvalidOperationException($"This factory should only be used for the use-case '{useCase}'");
		}

		var schemaSource = SimpleIoc.Default.GetInstance<ISystemSchemaModel>().GetSchemaSource(sourceId);

		// A missing schema source is logged and returned as null instead of throwing, so callers
		// must cope with a null collection.
		if (schemaSource is null)
		{
			Log.Error($"[{nameof(SchemaComponentViewModelFactory)}.{nameof(FetchComponentsAsync)}] Failed to fetch schema source for '{sourceId}'");
			return null;
		}

		// ConfigureAwait(false) lets the continuation run on any thread rather than returning to
		// the captured context, such as the UI thread.
		var components = await schemaSource.GetAvailableComponentsAsync().ConfigureAwait(continueOnCapturedContext: false);
		return components;
	}

	protected override IComponentValueViewModel CreateValueViewModelForUseCase(IValueDescriptor descriptor, CacheKey cacheKey, ComponentsUseCase useCase)
	{
		// The use case is ignored here, so every descriptor gets the same selection item view
		// model type.
		var vm = new SchemaSelectionItemViewModel(descriptor, cacheKey);
		return vm;
	}
}
