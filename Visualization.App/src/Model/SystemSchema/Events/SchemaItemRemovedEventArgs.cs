/*
 * Event data for a removed value item. The constructor throws ArgumentNullException on null, so
 * RemovedItem is always set.
 */
using System;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.Events
{
    internal class SchemaItemRemovedEventArgs : EventArgs
    {
        public ISchemaValueItem RemovedItem { get; }

        public SchemaItemRemovedEventArgs(ISchemaValueItem removedItem)
        {
            RemovedItem = removedItem ?? throw new ArgumentNullException(nameof(removedItem));
        }
    }
}
