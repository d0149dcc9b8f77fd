using System;
using System.Collections.Generic;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    /// <summary>
    /// A page of the system schema: a name, an optional background and value items.
    /// </summary>
    internal interface ISchemaPage : ICloneable
    {
        event EventHandler<PageRenamedEventArgs> OnPageRenamed;

        event EventHandler<SchemaItemAddedEventArgs> OnSchemaItemAdded;

        event EventHandler<SchemaItemRemovedEventArgs> OnSchemaItemRemoved;

        event EventHandler<BackgroundChangedEventArgs> OnBackgroundChanged;

        event EventHandler<PageEditStateChanged> OnEditStateChanged;

        event Action OnPageReplaced;

        string PageId { get; }

        string PageName { get; }

        bool IsInEditMode { get; }

        bool IsNewPage { get; set; }

        IReadOnlyList<ISchemaValueItem> ValueItems { get; }

        ISchemaBackground Background { get; }

        void Rename(string name);

        void AddItem(ISchemaValueItem newItem);

        void RemoveItem(ISchemaValueItem removeItem);

        /// <summary>Sets the background; null removes it.</summary>
        void ReplaceBackground(ISchemaBackground background);

        void ForceOverrideId(string newId);

        /// <summary>Takes name, background and (cloned) items of another page.</summary>
        void ReplacePage(ISchemaPage page, string overridePageId);

        void EnterEditMode(bool doEnter);
    }
}
