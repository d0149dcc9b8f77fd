using Visualization.App.Model.TrendSystem.Config.Tabs;
using Visualization.App.Model.TrendSystem.Service;
using Visualization.App.ViewModel.SubContent.TrendSystem.OxyPlot;
using Visualization.App.ViewModel.ViewState.Data;

namespace Visualization.App.ViewModel.SubContent.TrendSystem;

/// <summary>
/// Аргуметы, которые требуются для формирования вкладки трендов
/// </summary>
/// <param name="TabId">Идентификатор вкладки в бд</param>
/// <param name="Highlighter">Построитель линий на трендах</param>
/// <param name="ConfigurationModel">Настройки вкладки</param>
/// <param name="TrendDataLoaderService">Загрузчик данных</param>
/// <param name="ViewStateBundle">Текущий снимок визуализации</param>
internal record TrendTabArguments(
	int TabId,
	ITrendLineHighlighter Highlighter,
	TrendTabsConfigurationModel ConfigurationModel,
	ITrendDataLoaderService TrendDataLoaderService,
	Bundle ViewStateBundle,
	bool IsMultiSourceModeAvailable);
