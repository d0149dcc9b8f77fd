/*
 * Base class for the connection states. It holds the shared Context and its logger, and gives
 * no-op defaults for entering, leaving, response-status and model API event hooks, so subclasses
 * override only what they need. It also has a helper that derives the boiler status descriptor and
 * the plant name from the cached UI structure. Subclasses call that helper after the cache has
 * been replaced.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using log4net;
using Communication.Common.Api.Requests.Components;
using static Communication.Common.Api.Requests.ResponseState;
using Communication.Common.Data;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.ModelApi.Protocol.Shared;

namespace Communication.REST.State.States
{
    internal abstract class AbstractState
    {
        protected readonly ILog Logger;
        protected readonly Context Context;
        public abstract State State { get; }

        protected AbstractState(Context context)
        {
            // A null context throws here, so subclasses can use Context without checking it.
            Context = context ?? throw new ArgumentNullException(nameof(context));
            Logger = context.Logger;
        }

        public virtual Task OnEnterAsync()
        {
            Logger.Debug($"[{GetType().Name}.{nameof(OnEnterAsync)}]");
            return Task.CompletedTask;
        }

        public virtual Task OnExitAsync()
        {
            Logger.Debug($"[{GetType().Name}.{nameof(OnExitAsync)}]");
            return Task.CompletedTask;
        }

        public virtual void OnResponseStatus(StatusCode responseStatusCode)
        {
            return;
        }

        /// <summary>
        /// Returning false means the event was not consumed. States that handle an event return
        /// true.
        /// </summary>
        public virtual bool OnModelApiEvent(ModelApiEvent modelApiEvent)
        {
            return false;
        }

        // ----------------------------------------- //

        protected void UpdateUiStructureBasedContextProperties()
        {
            //Boiler status
            IValueDescriptor? boilerStatusValueDescriptor = null;
            // Picks the PlusMinusControl component with the lowest TypeCounter. The null check
            // below covers both a missing UI structure cache and a structure with no such
            // component.
            var boilerComp = Context.Cache
                .GetUiStructureCache()?.Components
                .Where(x => x.Type.Equals(ComponentType.PlusMinusControl))
                .MinBy(x => x.TypeCounter);
            if (boilerComp != null)
            {
                boilerStatusValueDescriptor = boilerComp.Status;
            }
            // This is assigned even when null, so a descriptor taken from an earlier structure is
            // cleared.
            Context.BoilerStatusValueDescriptor = boilerStatusValueDescriptor;
                
            //Boiler plant name
            Variant<IValueDescriptor, string>? boilerPlantName = null;
            // The name is chosen in priority order: the caption value descriptor, then the caption
            // text resolved from the language file, then the manufacturer id as text. For example,
            // with no descriptor and a text id that resolves to whitespace, the name stays null
            // and falls through to manufacturer id 42, giving "42".
            if (boilerComp != null)
            {
                if (boilerComp.CaptionValueDescriptor != null)
                {
                    boilerPlantName = new Variant<IValueDescriptor, string>(boilerComp.CaptionValueDescriptor);
                }
                else if (boilerComp.CaptionTextId != null)
                {
                    var languageFile = Context.Cache.GetLanguageFileCache();
                    var captureText = languageFile != null
                        ? boilerComp.CaptionTextId.ResolveText(languageFile)
                        : null;
                    boilerPlantName = !string.IsNullOrWhiteSpace(captureText)
                        ? new Variant<IValueDescriptor, string>(captureText)
                        : null;
                }
            }
            if (boilerPlantName == null)
            {
                var manufacturerId = Context.BoilerInformation?.ManufacturerId;
                // Matches only a non-null id of zero or more. A missing or negative id leaves the
                // plant name null.
                if (manufacturerId is >= 0)
                {
                    boilerPlantName = new Variant<IValueDescriptor, string>(Context.BoilerInformation!.ManufacturerId.ToString());
                }
            }
            Context.BoilerPlantName = boilerPlantName;
        }
    }
}
