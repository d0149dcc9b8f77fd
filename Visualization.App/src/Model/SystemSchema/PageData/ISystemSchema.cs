using System;
using System.Collections.Generic;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    /// <summary>
    /// The system schema of one connection: its pages.
    /// </summary>
    internal interface ISystemSchema
    {
        event EventHandler<SchemaPagesChangedEventArgs> OnSchemaPageAdded;

        event EventHandler<SchemaPagesChangedEventArgs> OnSchemaPageRemoved;

        ISchemaPage AddNewSchemaPage(string pageName);

        /// <summary>Adds pages of an import (new ids where they clash) and returns the first.</summary>
        ISchemaPage AddImportedPages(IReadOnlyList<ISchemaPage> pages);

        void DeleteSchemaPage(ISchemaPage page);

        IReadOnlyList<ISchemaPage> GetPages();

        void AddPage(ISchemaPage page);
    }
}
