/*
 * Numbers the kinds of events that can be reported: updates, user and role changes, safe-state
 * transitions, door state, calibration and chimney-sweep runs, error and USB changes, and pairing
 * requests. Every member has an explicit value, running from 0 to 31 without gaps.
 */
namespace Communication.REST.ModelApi.Protocol.Shared
{
    internal enum ModelApiEventCode
    {
        /// <summary>
        /// 0 is a real event here, so default(ModelApiEventCode) reads as NotifyUpdate.
        /// </summary>
        NotifyUpdate = 0,

        UpdateProgress = 1,

        NotifyTerminalUpdate = 2,

        ChangeUser = 3,

        ReportUpdate = 4,

        CurrentDisplayVersion = 5,

        ReportTerminal = 6,

        LambdaProbeCalibrationError = 7,

        ConfigChanged = 8,

        TrustedSafeStateRequested = 9,

        UnTrustedSafeStateRequested = 10,

        CancelSafeStateRequested = 11,

        ChangeToSafeStateFailed = 12,

        AchievedTrustedSafeState = 13,

        AchievedUnTrustedSafeState = 14,

        LeaveSafeState = 15,

        ConnectSetActive = 16,

        ConnectStatusUpdate = 17,

        DoorOpened = 18,

        DoorClosed = 19,

        StartLambdaProbeCalibration = 20,

        AbortLambdaProbeCalibration = 21,

        LambdaProbeCalibrationStatusAndError = 22,

        ChimneySweepReadyForMeasurement = 23,

        StartChimneySweep = 24,

        AbortChimneySweep = 25,

        ChimneySweepStatusAndError = 26,

        ErrorsChanged = 27,

        UsbInfosChanged = 28,

        UiStructureAvailable = 29,

        UserRoleChanged = 30,

        PairRequest = 31
    }
}
