namespace ZVision;

/// <summary>Reusable state machine for normalized three-ROI QR group assembly.</summary>
internal enum ZVisionConveyorGroupState
{
    /// <summary>
    /// Calibrating is declared first, so it is the default value of this enum.
    /// </summary>
    Calibrating,
    WaitingForGroup,
    ReadingGroup
}
