/*
 * Defines immutable records for one conveyor tracker update: group state, start flag, per-key QR
 * results, occupied ROI numbers, a message and an optional completed group.
 */
using System;
using System.Collections.Generic;

namespace ZVision
{
    internal sealed record ZVisionConveyorTrackerUpdate(
        ZVisionConveyorGroupState State,
        bool GroupStarted,
        IReadOnlyDictionary<int, ZVisionRoiQrResult> CurrentResults,
        IReadOnlyList<int> OccupiedRoiNumbers,
        ZVisionCompletedConveyorGroup? CompletedGroup,
        string Message);

    /// <summary>
    /// Carried by the nullable CompletedGroup of an update, with its group number, completion time
    /// and results.
    /// </summary>
    internal sealed record ZVisionCompletedConveyorGroup(
        long GroupNumber,
        DateTimeOffset CompletedAt,
        IReadOnlyDictionary<int, ZVisionRoiQrResult> Results);
}
