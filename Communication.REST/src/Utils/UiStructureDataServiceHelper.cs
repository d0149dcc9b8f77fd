using System;
using System.Collections.Generic;
using Communication.Common.Values;
using Communication.Common.Values.Service;
using Communication.REST.ModelApi.Protocol.Shared.Dto;

namespace Communication.REST.Utils
{
    /// <summary>
    /// Utility data service which caches the values from a <see cref="UiStructure"/> for an <see cref="IValueDataService"/>.
    /// </summary>
    internal sealed class UiStructureDataServiceHelper : AbstractValueDataServiceBase
    {
        #region Fields

        private readonly UiStructure _uiStructure;
        #endregion

        #region Constructors

        /// <summary>
        /// Creates a new <see cref="UiStructureDataServiceHelper"/>.
        /// </summary>
        /// <param name="sourceId">The id of the connection.</param>
        /// <param name="uiStructure">The user interface structure containing the initial values to cache.</param>
        public UiStructureDataServiceHelper(string sourceId, UiStructure uiStructure) : base(false)
        {
            // The base constructor runs first with false; the null checks here come after it.
            ConnectionId = sourceId ?? throw new ArgumentNullException(nameof(sourceId));
            _uiStructure = uiStructure ?? throw new ArgumentNullException(nameof(uiStructure));
        }

        #endregion

        #region Methods

        /// <summary>
        /// Caches the initial values to the cache.
        /// </summary>
        public void InitUiStructureValues()
        {
            // Values are written under the same lock the base class uses for its cache, so readers
            // never see a half-filled cache.
            lock (ValueCacheLock)
            {
                if (_uiStructure.InitialValues is null)
                {
                    return;
                }

                foreach (IValue value in _uiStructure.InitialValues)
                {
                    // Ids are overwritten by index, so a duplicate id in InitialValues leaves the
                    // last one, and calling this twice just re-applies the initial values.
                    ValueCache[value.Id] = value;
                }
            }
        }

        public override TimeSpan RequestInterval { get; set; }

        public override string ConnectionId { get; }

        /// <summary>
        /// The cache is filled only from the UI structure, so enabling, disabling and subscription
        /// changes need no action here.
        /// </summary>
        protected override void OnEnable()
        {
        }

        protected override void OnDisable()
        {
        }

        protected override void OnSubscriptionsChanged(IReadOnlyList<string> oldIdsOfInterest, IReadOnlyList<string> currentIdsOfInterest)
        {
        }
        #endregion
    }
}
