using System;
using Communication.REST.State;
using Newtonsoft.Json;
using Communication.REST.Exceptions;
using Communication.REST.RestApi.Shared;

namespace Communication.REST.RestApi
{
	/// <summary>
	///     Factory which provides requested instances of <see cref="IRestApi"/>.
	/// </summary>
	internal static class RestApiFactory
	{
		/// <summary>
		///     Latest supported REST API version.
		/// </summary>
		public static Version LatestApiVersion { get; } = new Version( 1, 0, 0 );

		/// <summary>
		///     Minimum supported REST API version.
		/// </summary>
		public static Version MinApiVersion { get; } = new Version( 1, 0, 0 );

		/// <summary>
		///     Returns an instance of a REST API implementation.
		/// </summary>
		/// <param name="version">The requested version.</param>
		/// <param name="apiConfiguration">The API configuration to pass to the underlying REST API implementation.</param>
		/// <param name="context">State context to work with.</param>
		/// <returns>A REST API implementation instance.</returns>
		/// <exception cref="ArgumentNullException"><paramref name="version"/> or <paramref name="apiConfiguration"/> or <paramref name="context"/> is <see langword="null" />.</exception>
		/// <exception cref="VersionNotSupportedException">Thrown when the requested version is not supported.</exception>
		public static IRestApi GetApi(      Version          version,
		                              ApiConfiguration apiConfiguration,
		                              Context          context )
		{
			if( version         == null ) { throw new ArgumentNullException( nameof( version ) ); }
			if( apiConfiguration == null ) { throw new ArgumentNullException( nameof( apiConfiguration ) ); }
			// Context must be checked before use because its logger is used for every later step.
			if( context         == null ) { throw new ArgumentNullException( nameof( context ) ); }

			// ToString(3) throws ArgumentException when the version has fewer than three
			// components, so a two-part version such as 1.0 fails here before any logging.
			string versionString = version.ToString( 3 );

			// log requested version
			context.Logger.Debug( $"[{nameof( RestApiFactory )}.{nameof( GetApi )}] Requesting REST API version {versionString}" );

			// check version and instantiate corresponding API
			IRestApi restApi = null;

			if( version == new Version( 1, 0, 0 ) )
			{
				restApi = new v1_0_0.RestApiImpl( context );
				// The configuration is applied before the instance is returned, so callers never
				// receive an unconfigured API.
				restApi.UpdateConfiguration( apiConfiguration );
			}

			// reject unsupported versions
			if( restApi == null ) 
			{
				context.Logger.Fatal( $"[{nameof( RestApiFactory )}.{nameof( GetApi )}] REST API version {versionString} not supported." );
				// The supported range and the requested version travel with the exception, so
				// callers can report which versions would be accepted.
				throw new VersionNotSupportedException( "REST API version " + versionString + " not supported.", MinApiVersion, LatestApiVersion, version );
			}

			context.Logger.Info( $"[{nameof( RestApiFactory )}.{nameof( GetApi )}] Using REST API version {versionString}" );

			// return requested instance of the API
			return restApi;
		}
	}
}
