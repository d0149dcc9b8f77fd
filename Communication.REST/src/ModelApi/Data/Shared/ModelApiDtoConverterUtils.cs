using System;
using Communication.Common.Data.Text;
using Communication.Common.Values;
using Communication.REST.Exceptions;

namespace Communication.REST.ModelApi.Data.Shared
{
    /// <summary>
    /// Helpers shared by the DTO converters.
    /// </summary>
    internal static class ModelApiDtoConverterUtils
    {
        /// <summary>
        /// Casts an <see cref="IBaseModel"/> instance to a generic type.
        /// </summary>
        /// <typeparam name="T">The generic type.</typeparam>
        /// <param name="baseModel">The <see cref="IBaseModel"/> instance.</param>
        /// <returns>The new instance of type <see cref="T"/>.</returns>
        /// <exception cref="ArgumentNullException">If <paramref name="baseModel"/> is <b><c>null</c></b>...</exception>
        /// <exception cref="ModelApiDataException">If cast failed.</exception>
        public static T EnsureTypeAndNotNull<T>(this IBaseModel baseModel) where T : IBaseModel
        {
            // Null is reported separately so that it is not confused with a type mismatch.
            if (baseModel is null)
            {
                throw new ArgumentNullException(nameof(baseModel));
            }

            if (baseModel is T converted)
            {
                return converted;
            }

            // The message gives both full type names so that a model from the wrong namespace is
            // easy to spot.
            throw new ModelApiDataException("Model was of unexpected type! Expected: " + typeof(T).FullName + ", Actual: " + baseModel.GetType().FullName);
        }
    }
}
