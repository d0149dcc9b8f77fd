/*
 * Carries one update from an ITrendDataSource to its listeners: a batch of new trend values, an
 * error, or a connection event. Each constructor sets just one of those three properties plus
 * Source, leaving the other two at their default values, so a handler tells the kind of update by
 * which one is set.
 */
using System;
using System.Collections.Generic;
using System.Security.AccessControl;
using Trend.Db.Poco;

namespace Visualization.App.Model.TrendSystem.Source
{
    internal class NewTrendDataEventArgs : EventArgs
    {
       

        /// <summary>
        /// New Data
        /// </summary>
        public IReadOnlyList<TrendValuesEntry> ValueUpdates { get; }

        public TrendErrorEntry Error { get; }
        public TrendConnectionEvent ConnectionEvent { get; }
       
        
        /// <summary>
        /// Set by every constructor to the source the update came from.
        /// </summary>
        public ITrendDataSource Source { get; }

        
        public NewTrendDataEventArgs(IReadOnlyList<TrendValuesEntry> newValues, ITrendDataSource source)
        {
            this.ValueUpdates = newValues;
            this.Source = source;
        }

        public NewTrendDataEventArgs(TrendErrorEntry error, ITrendDataSource source)
        {
            this.Error = error;
            this.Source = source;
        }

        public NewTrendDataEventArgs(TrendConnectionEvent connectionEvent, ITrendDataSource source)
        {
            this.ConnectionEvent = connectionEvent;
            this.Source = source;
        }
    }
}
