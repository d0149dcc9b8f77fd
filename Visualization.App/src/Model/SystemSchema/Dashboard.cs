/*
 * Holds a dashboard's cache key, set once in the constructor and read-only afterwards.
 */
using Communication.Common.Caching;

namespace Visualization.App.Model.SystemSchema
{
	public class Dashboard
	{
		#region Fields and Properties

		public CacheKey CacheKey { get; }

		#endregion

		#region Constructor

		public Dashboard(CacheKey cacheKey)
		{
			CacheKey = cacheKey;
		}

		#endregion
	}
}
