namespace Communication.REST.ModelApi.Data.Shared
{

    using System;
    using System.Threading.Tasks;

    /// <summary>
    /// Interface for a factory for a specific model api version implementation.
    /// </summary>
    internal interface ITemplateParserFactory
    {

        /// <summary>
        /// Async because the parser it returns may still need InitializeAsync before it can be
        /// used.
        /// </summary>
        Task<ITemplateParser> GetTemplateParserAsync(Version version);

    }

}
