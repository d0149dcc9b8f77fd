/*
 * Holds the shared enums of the request API: the operating states of heating circuits and boilers,
 * each with the subset a client may set, and the ResponseState status codes that responses report.
 * Apart from Success, no member has an explicit value, so each member's number comes from its
 * position and several names are aliases for the same number.
 */
using System.Collections.Generic;

namespace Communication.Common.Api.Requests
{
    public static class HeatingCircuitStates
    {
        /// <summary>
        /// The fourteen main states take the numbers 0 to 13 in declaration order. Each alias below
        /// shares the number of the state it names, so inserting or reordering a main state changes
        /// the aliases' values along with it.
        /// </summary>
        public enum State
        {
            Off,
            Automatic,
            ExtraHeating,
            Lowering,
            PermaLowering,
            Party,
            PermaPartyViaFra,
            HolidayProgram,
            WarmUpProgramActive,
            External,
            ChimneySweepActive,
            OffViaFra,
            PermaLoweringViaFra,
            AutoViaThermostat,

            // Names the legacy client uses for the states above
            Auto = Automatic,
            EcoTemporär = ExtraHeating,
            EcoTemporärMitTimer = Lowering,
            EcoDauerhaft = PermaLowering,
            PartyDauerhaft = PermaPartyViaFra,
            Urlaub = HolidayProgram,
            Vorheizen = WarmUpProgramActive,
            KaminAKTIV = ChimneySweepActive,
            OffViaFRA = OffViaFra,
            AutoMitRaumthermostat = AutoViaThermostat
        }

        /// <summary>
        /// Returns a new read-only list on each call, so no caller can alter a shared instance. The
        /// six entries are the first six states, Off through Party; every state from
        /// PermaPartyViaFra onward is left out.
        /// </summary>
        public static IReadOnlyList<State> GetWritableStates()
        {
            return new List<State>(
                new[]
                {
                    State.Off,
                    State.Automatic,
                    State.ExtraHeating,
                    State.Lowering,
                    State.PermaLowering,
                    State.Party,
                }).AsReadOnly();
        }
    }

    public static class BoilerStates
    {
        public enum State
        {
            Automatic,
            ExtraLoading,
            ExtraHeating,
            HolidayProgram,

            // Names the legacy client uses for the states above
            Auto = Automatic,
            EcoTemporär = ExtraLoading,
            EcoDauerhaft = ExtraHeating,
            Urlaub = HolidayProgram
        }

        /// <summary>
        /// Returns three writable states in the order Automatic, ExtraHeating, ExtraLoading, which
        /// differs from declaration order. HolidayProgram is not included.
        /// </summary>
        public static IReadOnlyList<State> GetWritableStates()
        {
            return new List<State>(
                new[]
                {
                    State.Automatic,
                    State.ExtraHeating,
                    State.ExtraLoading
                }).AsReadOnly();
        }
    }


    /// <summary>
    /// Keeps the typed code alongside the integer passed to the base class, so both always describe
    /// the same status.
    /// </summary>
    public class ResponseState : Communicator.Response.ResponseState
    {
        public ResponseState(StatusCode code) : base((int)code)
        {
            ResponseCode = code;
        }

        public StatusCode ResponseCode { get; private set; }

        /// <summary>
        /// Numbers are positional, starting from Success = 0, and reach the base class as integers.
        /// Adding a member anywhere but at the end renumbers every code after it.
        /// </summary>
        public enum StatusCode
        {
            Success = 0,
            UnknownError,
            Timeout,
            BadRequest,
            NotSupported,
            Cancelled,
            InvalidResponse,
            ValidationFailed,
            Unauthorized,
            ServiceUnavailable,
            Forbidden,
            NotFound,
            SystemLocked,
            NotImplemented,
            ConnectionClosed,
            ConnectionProblem,
            ConnectionError,
            RequestFailed,
            UnexpectedError,
            UnexpectedException,
            Error,
            FatalError,
            ExecutionError,
            InternalError,
            InternalServerError,
            ErrorInternalInconsistencyError,
            ErrorRequestAborted,
            OperationAborted,
            WaitForResponseTimedOut,
            BusyRetry,
            NotReady,
            WrongState,
            RebootRequired,
            InvalidCredentials,
            NotAuthorized,
            NotLoggedIn,
            NotPermitted,
            ForbiddenApi,
            InsufficientPermissions,
            LockedByOther,
            MultipleLogin,
            LicenseTooBig,
            RegistrationRequested,
            RegistrationExpired,
            ForcingNotEnabled,
            BadRequestValue,
            RequestedValueIdsEmpty,
            IbnError,
            WindowsVersionOutdated,

            /// <summary>
            /// Same code as Success (the REST and legacy clients use this name).
            /// </summary>
            Ok = Success
        }
    }
}
