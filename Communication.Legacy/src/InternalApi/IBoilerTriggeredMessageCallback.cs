/*
 * Callback contract through which messages sent by the boiler on its own initiative are handed on,
 * with one method per reply type: parameter changes, heating-time entries, error log entries and
 * status-flag replies.
 */
#nullable enable


namespace Communication.Legacy.InternalApi
{
	internal interface IBoilerTriggeredMessageCallback
	{
		void OnParameterUpdateReceived( ProtocolImpl.ParameterChangedReply parameterValue );

		void OnHeatingTimeUpdateReceived( ProtocolImpl.HeatingTimeListEntryReply parameterValue );

		void OnErrorLogReceived( ProtocolImpl.ErrorListEntryReply parameterValue );

		void OnStatusFlagRequestResponse( ProtocolImpl.VisualizationStatusFlagReply response );
	}
}
