/*
 * Holds one schema page: its ID, name, background, edit-mode flag and a lock-guarded list of value
 * items, and raises an event after each change so listeners can refresh. Item reads return a
 * snapshot copy taken under the lock. Adds and removes release the lock before their event fires.
 * ReplacePage and Clone both clone items one by one, so the resulting page never holds the same
 * item objects as its source. ForceOverrideId changes the ID without raising any event.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    internal class SchemaPage : ISchemaPage
    {
        public SchemaPage(string pageId, string pageName)
        {
            // A null ID throws, while a null name falls back to an empty string.
            PageId = pageId ?? throw new ArgumentNullException(nameof(pageId));
            PageName = pageName ?? string.Empty;

            _items = new List<ISchemaValueItem>();
        }
        

        public event EventHandler<PageRenamedEventArgs>? OnPageRenamed;

        public event EventHandler<SchemaItemAddedEventArgs>? OnSchemaItemAdded;

        public event EventHandler<SchemaItemRemovedEventArgs>? OnSchemaItemRemoved;

        public event EventHandler<BackgroundChangedEventArgs>? OnBackgroundChanged;

        public event EventHandler<PageEditStateChanged>? OnEditStateChanged;

        public event Action? OnPageReplaced;


        public string PageId { get; private set; }

        public string PageName { get; private set; }

        public bool IsInEditMode { get; private set; }

        public bool IsNewPage { get; set; }

        /// <summary>
        /// Returns a new list copied under the lock, so callers can iterate it while other threads
        /// add or remove items; the item objects inside are the same instances the page holds.
        /// </summary>
        public IReadOnlyList<ISchemaValueItem> ValueItems
        {
            get
            {
                lock (_itemsLock)
                {
                    return _items.ToList();
                }
            }
        }

        public ISchemaBackground? Background { get; private set; }



        /// <summary>
        /// Raises OnPageRenamed on every call, even when the name is unchanged.
        /// </summary>
        public void Rename(string name)
        {
            if (name == null)
            {
                name = string.Empty;
            }


            PageName = name;

            OnPageRenamed?.Invoke(this, new PageRenamedEventArgs(name));
        }

        public void AddItem(ISchemaValueItem newItem)
        {
            if (newItem == null)
            {
                Logging.Logger.Default().Error($"[{nameof(SchemaPage)}.{nameof(AddItem)}] Passed null item.");
                return;
            }
            

            lock (_itemsLock)
            {
                _items.Add(newItem);
            }

            // Raised after the lock is released, so handlers don't run while the item lock is
            // held.
            OnSchemaItemAdded?.Invoke(this, new SchemaItemAddedEventArgs(newItem));
        }

        public void RemoveItem(ISchemaValueItem removeItem)
        {
            if (removeItem == null)
            {
                Logging.Logger.Default().Error($"[{nameof(SchemaPage)}.{nameof(RemoveItem)}] Passed null item.");
                return;
            }

            bool success;
            lock (_itemsLock)
            {
                success = _items.Remove(removeItem);
            }

            // Only a successful removal raises OnSchemaItemRemoved; an item not in the list is
            // logged and no event fires.
            if (success)
            {
                OnSchemaItemRemoved?.Invoke(this, new SchemaItemRemovedEventArgs(removeItem));
            }
            else
            {
                Logging.Logger.Default().Error($"[{nameof(SchemaPage)}.{nameof(RemoveItem)}] Item not found.");
            }
        }

        /// <summary>
        /// A null background is accepted and stored, which clears the page background; it is logged
        /// as a warning and the change event still fires with null.
        /// </summary>
        public void ReplaceBackground(ISchemaBackground background)
        {
            if (background == null)
            {
                Logging.Logger.Default().Warn($"[{nameof(SchemaPage)}.{nameof(ReplaceBackground)}] Background was null (remove).");
            }
            
            Background = background;

            OnBackgroundChanged?.Invoke(this, new BackgroundChangedEventArgs(background));
        }

        public void ForceOverrideId(string newId)
        {
            if (string.IsNullOrWhiteSpace(newId))
            {
                Logging.Logger.Default().Error("Tried to override a schema page ID with an empty ID!");
                return;
            }

            PageId = newId;
        }

        /// <summary>
        /// Copies name, background and items from another page: items are cloned one by one, while
        /// the background object is assigned as is. Only OnPageReplaced fires, not the rename or
        /// background events. A null or blank overridePageId keeps the current ID.
        /// </summary>
        public void ReplacePage(ISchemaPage page, string? overridePageId)
        {
            if (page == null)
            {
                Logging.Logger.Default().Error($"[{nameof(SchemaPage)}.{nameof(ReplacePage)}] Page was null.");
                return;
            }
            
            if (!string.IsNullOrWhiteSpace(overridePageId))
            {
                Logging.Logger.Default().Info($"[{nameof(SchemaPage)}.{nameof(ReplacePage)}] Overriding page ID.");
                PageId = overridePageId!;
            }

            PageName = page.PageName ?? string.Empty;

            Background = page.Background;

            lock (_itemsLock)
            {
                _items.Clear();
                foreach (var schemaValueItem in page.ValueItems)
                {
                    _items.Add((ISchemaValueItem)schemaValueItem.Clone());
                }

                _items.TrimExcess();
            }

            OnPageReplaced?.Invoke();
        }

        public void EnterEditMode(bool doEnter)
        {
            IsInEditMode = doEnter;
            OnEditStateChanged?.Invoke(this, new PageEditStateChanged(doEnter));

            // Leaving edit mode raises OnEditStateChanged first and then a background change
            // carrying the current background; entering raises only the first.
            if (!doEnter)
            {
                // force local update (to reload previously edited background changes)
                OnBackgroundChanged?.Invoke(this, new BackgroundChangedEventArgs(Background));
            }
        }

        public object Clone()
        {
            List<ISchemaValueItem> newItems = new List<ISchemaValueItem>();

            lock (_itemsLock)
            {
                foreach (var schemaValueItem in _items)
                {
                    newItems.Add((ISchemaValueItem)schemaValueItem.Clone());
                }
            }

            // The clone keeps the same PageId, starts with IsNewPage and IsInEditMode false and
            // has no event subscribers. Its items are added without its lock, since no other code
            // can reach the clone yet.
            SchemaPage clone = new SchemaPage(PageId, PageName)
                               {
                                   Background = Background?.Clone() as ISchemaBackground
                               };
            clone._items.AddRange(newItems);
            clone._items.TrimExcess();


            return clone;
        }



        private readonly object _itemsLock = new object();

        private readonly List<ISchemaValueItem> _items;
    }
}
