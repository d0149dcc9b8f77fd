/*
 * Event data for a newly added value item. The constructor throws ArgumentNullException on null,
 * so NewItem is never null.
 */
using System;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.Events
{
    internal class SchemaItemAddedEventArgs : EventArgs
    {
        public ISchemaValueItem NewItem { get; }

        public SchemaItemAddedEventArgs(ISchemaValueItem newItem)
        {
            NewItem = newItem ?? throw new ArgumentNullException(nameof(newItem));
        }
    }
}
