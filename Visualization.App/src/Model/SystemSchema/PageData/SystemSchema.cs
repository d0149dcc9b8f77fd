/*
 * Keeps the schema's pages in a lock-guarded list and raises added and removed events for callers.
 * New pages get a fresh GUID ID and are flagged as new. Imported pages are given unique IDs before
 * insertion. Reads return a snapshot copy. AddPage inserts without raising an event or checking
 * IDs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Visualization.App.Model.SystemSchema.Events;

namespace Visualization.App.Model.SystemSchema.PageData
{
    internal class SystemSchema : ISystemSchema
    {
        public event EventHandler<SchemaPagesChangedEventArgs>? OnSchemaPageAdded;

        public event EventHandler<SchemaPagesChangedEventArgs>? OnSchemaPageRemoved;



        public SystemSchema()
        {
        }


        public ISchemaPage AddNewSchemaPage(string pageName)
        {
            // A null name becomes an empty string. IsNewPage is set only here, not for imported or
            // directly added pages.
            SchemaPage schemaPage = new SchemaPage(Guid.NewGuid().ToString(), pageName ?? string.Empty)
                                    {
                                        IsNewPage = true
                                    };

            lock (_pagesLock)
            {
                _pages.Add(schemaPage);
            }

            OnSchemaPageAdded?.Invoke(this, new SchemaPagesChangedEventArgs(schemaPage, ChangeType.Added));

            return schemaPage;
        }

        /// <summary>
        /// Returns the first page added, or null for a null or empty list. A blank ID is replaced
        /// with a new GUID, and an ID already present, compared ignoring case, is replaced again
        /// until it is unique. OnSchemaPageAdded fires for each page after the lock for that page
        /// is released.
        /// </summary>
        public ISchemaPage? AddImportedPages(IReadOnlyList<ISchemaPage> pages)
        {
            if (pages == null)
            {
                return null;
            }

            ISchemaPage? first = null;

            foreach (var schemaPage in pages)
            {
                lock (_pagesLock)
                {
                    if (string.IsNullOrWhiteSpace(schemaPage.PageId))
                    {
                        schemaPage.ForceOverrideId(Guid.NewGuid().ToString());
                    }

                    while (_pages.Any(x => x.PageId.Equals(schemaPage.PageId, StringComparison.OrdinalIgnoreCase)))
                    {
                        Logging.Logger.Default().Warn($"Found page with duplicate ID. Assigning new ID.");

                        schemaPage.ForceOverrideId(Guid.NewGuid().ToString());
                    }

                    _pages.Add(schemaPage);

                    if (first == null)
                    {
                        first = schemaPage;
                    }
                }

                OnSchemaPageAdded?.Invoke(this, new SchemaPagesChangedEventArgs(schemaPage, ChangeType.Added));
            }

            return first;
        }

        public void DeleteSchemaPage(ISchemaPage page)
        {
            if (page == null)
            {
                Logging.Logger.Default().Error($"[{nameof(DeleteSchemaPage)}] Passed page was null.");
                return;
            }

            bool removed;
            lock (_pagesLock)
            {
                removed = _pages.Remove(page);
            }

            // The event fires only when the page was actually in the list; otherwise the miss is
            // logged.
            if (removed)
            {
                OnSchemaPageRemoved?.Invoke(this, new SchemaPagesChangedEventArgs(page, ChangeType.Removed));
            }
            else
            {
                Logging.Logger.Default().Error($"[{nameof(DeleteSchemaPage)}] Passed page was not found in the collection.");
            }
        }

        public IReadOnlyList<ISchemaPage> GetPages()
        {
            IReadOnlyList<ISchemaPage> pages;
            lock (_pagesLock)
            {
                // A copy taken under the lock, so callers can iterate it while pages are added or
                // removed.
                pages = _pages.ToList();
            }

            return pages;
        }
        

        /// <summary>
        /// Throws on null, unlike the other methods here, which log and return.
        /// </summary>
        public void AddPage(ISchemaPage page)
        {
            if (page == null)
            {
                throw new ArgumentNullException(nameof(page));
            }

            lock (_pagesLock)
            {
                _pages.Add(page);
            }
        }



        private readonly List<ISchemaPage> _pages = new List<ISchemaPage>();

        private readonly object _pagesLock = new object();
    }
}
