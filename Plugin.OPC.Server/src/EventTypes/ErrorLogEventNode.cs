/*
 * Defines an OPC event node that carries one error log entry as structured properties. Each
 * constructor calls Initialize, which creates the Error and LogEventFlags property nodes and
 * attaches them as children. UpdateProperties must run only after that. It fills both properties
 * from the source entry, then sets the event's standard fields from them. The source severity,
 * group and flags are translated case by case into the OPC enums, with unknown values falling back
 * to Unknown or None.
 */
using System;
using Plugin.OPC.Server.DataTypes;
using Opc.UaFx;
using ErrorLogEntry = Communication.Common.Api.Requests.Errors.ErrorLogEntry;
using LogErrorGroup = Communication.Common.Api.Requests.Errors.ErrorGroup;
using LogSeverity = Communication.Common.Api.Requests.Errors.Severity;

namespace Plugin.OPC.Server.EventTypes
{
    public class ErrorLogEventNode : OpcEventNode
    {
        public ErrorLogEventNode(OpcName name) : base(name)
        {
            Initialize();
        }

        public ErrorLogEventNode(OpcName name, OpcNodeId id) : base(name, id)
        {
            Initialize();
        }

        public ErrorLogEventNode(IOpcNode parent, OpcName name) : base(parent, name)
        {
            Initialize();
        }

        public ErrorLogEventNode(IOpcNode parent, OpcName name, OpcNodeId id) : base(parent, name, id)
        {
            Initialize();
        }

        /// <summary>
        /// Set by Initialize; it stays null until a constructor has run.
        /// </summary>
        public OpcPropertyNode<Error> Error { get; private set; } = null!;

        public OpcPropertyNode<ErrorLogEventFlags> LogEventFlags { get; private set; } = null!;

        /// <summary>
        /// Error.Value is assigned first because Message is then read back from it. If the entry
        /// has no error text, Message becomes null.
        /// </summary>
        public void UpdateProperties(ErrorLogEntry logEntry)
        {
            Error.Value = GetError(logEntry);
            LogEventFlags.Value = GetLogEventFlags(logEntry);

            // Maps onto the OPC severity scale from 1 to 1000: Info 100, Warning 500, Error 900,
            // Alarm 1000. Any other value gives 0.
            Severity = logEntry.Error.Severity switch
            {
                LogSeverity.Info => (OpcEventSeverity)100,
                LogSeverity.Warning => (OpcEventSeverity)500,
                LogSeverity.Error => (OpcEventSeverity)900,
                LogSeverity.Alarm => (OpcEventSeverity)1000,
                _ => (OpcEventSeverity)0
            };
            Message = Error.Value!.Message;
            // ReceiveTime is the local time of this update, while Time keeps the entry's own
            // timestamp.
            ReceiveTime = DateTime.Now;
            Time = logEntry.TimeStamp;
        }

        private void Initialize()
        {
            // The Error property starts with no value until the first UpdateProperties call.
            Error = new OpcPropertyNode<Error>(this, "Error", null!);
            LogEventFlags = new OpcPropertyNode<ErrorLogEventFlags>(this, "LogEventFlags");

            // Both properties are attached as children of this event node.
            AddChild(OpcContext.Empty, Error);
            AddChild(OpcContext.Empty, LogEventFlags);
        }

        private static Error GetError(ErrorLogEntry logEntry)
        {
            var opcError = new Error
            {
                ErrorId = logEntry.Error.Key.Id,
                ErrorPath = logEntry.Error.Key.Path,
                IsAcknowledged = logEntry.Error.IsAcknowledged,
                IsSolved = logEntry.Error.IsSolved,
            };
            // Message is set only when the error text is available; otherwise it stays null.
            if (logEntry.ErrorText.TryGet(out string error))
            {
                opcError.Message = error;
            }

            opcError.ErrorSeverity = logEntry.Error.Severity switch
            {
                LogSeverity.Info => ErrorSeverity.Info,
                LogSeverity.Warning => ErrorSeverity.Warning,
                LogSeverity.Error => ErrorSeverity.Error,
                LogSeverity.Alarm => ErrorSeverity.Alarm,
                _ => ErrorSeverity.Unknown,
            };

            // Matched by name, so the two group enums need not share numeric values. Unmatched
            // groups become Unknown.
            opcError.Group = logEntry.Error.Key.Group switch
            {
                LogErrorGroup.Boiler => DataTypes.ErrorGroup.Boiler,
                LogErrorGroup.Delivery => DataTypes.ErrorGroup.Delivery,
                LogErrorGroup.Environment => DataTypes.ErrorGroup.Environment,
                LogErrorGroup.Hydraulics => DataTypes.ErrorGroup.Hydraulics,
                LogErrorGroup.Modules => DataTypes.ErrorGroup.Modules,
                LogErrorGroup.Connect => DataTypes.ErrorGroup.Connect,
                LogErrorGroup.Update => DataTypes.ErrorGroup.Update,
                LogErrorGroup.Facility => DataTypes.ErrorGroup.Facility,
                LogErrorGroup.MaterialFeed => DataTypes.ErrorGroup.MaterialFeed,
                _ => DataTypes.ErrorGroup.Unknown,
            };

            return opcError;
        }

        /// <summary>
        /// Each source flag is tested and set by name, so the result does not depend on the source
        /// enum's bit values. Combined flags carry over: Created plus Solved becomes 0x5.
        /// </summary>
        private static ErrorLogEventFlags GetLogEventFlags(ErrorLogEntry logEntry)
        {
            var flags = logEntry.EventFlags;
            var opcFlags = ErrorLogEventFlags.None;

            if (flags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.Acknowledged))
            {
                opcFlags |= ErrorLogEventFlags.Acknowledged;
            }

            if (flags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.Created))
            {
                opcFlags |= ErrorLogEventFlags.Created;
            }

            if (flags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.Deleted))
            {
                opcFlags |= ErrorLogEventFlags.Deleted;
            }

            if (flags.HasFlag(Communication.Common.Api.Requests.Errors.ErrorLogEventFlags.Solved))
            {
                opcFlags |= ErrorLogEventFlags.Solved;
            }

            return opcFlags;
        }
    }
}
