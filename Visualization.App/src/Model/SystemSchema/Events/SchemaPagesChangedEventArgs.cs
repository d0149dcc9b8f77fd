/*
 * Event data pairing a page with the kind of change applied to it. Neither value is validated, so
 * SchemaPage may be null.
 */
using System;
using Visualization.App.Model.SystemSchema.PageData;

namespace Visualization.App.Model.SystemSchema.Events
{
    internal class SchemaPagesChangedEventArgs : EventArgs
    {
        public ISchemaPage SchemaPage { get; }

        public ChangeType ChangeType { get; }

        public SchemaPagesChangedEventArgs(ISchemaPage schemaPage, ChangeType type)
        {
            SchemaPage = schemaPage;
            ChangeType = type;
        }
    }
}
