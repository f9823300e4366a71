/*
 * Detects groups of items passing three ROIs on a conveyor from each ROI's average luminance, and
 * reports the most frequent QR value per ROI for each group. It works as a state machine.
 * Calibrating averages the first ten complete frames into an empty-belt baseline. WaitingForGroup
 * needs all three ROIs occupied for three frames in a row. ReadingGroup collects votes until five
 * frames in a row show nothing occupied, then emits a numbered completed group. Process must get
 * frames for ROIs 1–3, and Reset restarts calibration.
 */
namespace ZVision;

internal sealed class ZVisionConveyorGroupTracker
{
    private const int BaselineFrameCount = 10;
    private const int EntryConfirmFrameCount = 3;
    private const int ExitConfirmFrameCount = 5;
    /// <summary>
    /// Absolute difference, so darker and brighter both count. Example: baseline 120, frame 100
    /// gives 20 ≥ 18, occupied; frame 105 gives 15, not occupied.
    /// </summary>
    private const double OccupancyLuminanceDelta = 18d;
    /// <summary>
    /// Moving-average weight. Example: baseline 120 and an empty frame at 130 give 120×0.98 +
    /// 130×0.02 = 120.2.
    /// </summary>
    private const double BaselineAdaptationRate = 0.02d;

    private readonly Dictionary<int, double> baselineLuminance = [];
    private readonly Dictionary<int, double> baselineLuminanceSum = [];
    /// <summary>
    /// Per ROI, counts of each decoded value seen during the current candidate or active group.
    /// </summary>
    private readonly Dictionary<int, Dictionary<string, int>> resultVotes = [];

    private int baselineFrames;
    private int entryFrames;
    private int exitFrames;
    /// <summary>
    /// Reset leaves this untouched, so group numbers keep increasing across recalibrations.
    /// </summary>
    private long nextGroupNumber = 1;

    public ZVisionConveyorGroupState State { get; private set; }

    public void Reset()
    {
        baselineLuminance.Clear();
        baselineLuminanceSum.Clear();
        resultVotes.Clear();
        baselineFrames = 0;
        entryFrames = 0;
        exitFrames = 0;
        State = ZVisionConveyorGroupState.Calibrating;
    }

    public ZVisionConveyorTrackerUpdate Process(IReadOnlyList<ZVisionRoiFrameAnalysis> analyses)
    {
        // Keeps ROIs 1–3 and takes the last analysis for each. If any ROI is missing, the frame is
        // skipped and no counters move.
        var latestByRoi = analyses
            .Where(analysis => analysis.RoiNumber is >= 1 and <= 3)
            .GroupBy(analysis => analysis.RoiNumber)
            .Select(group => group.Last())
            .OrderBy(analysis => analysis.RoiNumber)
            .ToArray();
        if (latestByRoi.Length != 3)
        {
            return BuildUpdate(false, null, [], "ROI 1~3 영상 대기 중");
        }

        // Every complete frame counts toward the baseline, because calibration assumes the belt is
        // empty while it runs.
        if (State == ZVisionConveyorGroupState.Calibrating)
        {
            Calibrate(latestByRoi);
            var calibratingMessage = State == ZVisionConveyorGroupState.Calibrating
                ? $"빈 컨베이어 기준 보정 중 ({baselineFrames}/{BaselineFrameCount})"
                : "그룹 입장 대기";
            return BuildUpdate(false, null, [], calibratingMessage);
        }

        var occupiedRoiNumbers = latestByRoi
            .Where(IsOccupied)
            .Select(analysis => analysis.RoiNumber)
            .ToArray();

        if (State == ZVisionConveyorGroupState.WaitingForGroup)
        {
            // Entry frames already add votes, so the frames that confirm a group also count toward
            // its results. groupStarted is true only on the confirming frame.
            if (occupiedRoiNumbers.Length == 3)
            {
                entryFrames++;
                AccumulateResults(latestByRoi);
                if (entryFrames >= EntryConfirmFrameCount)
                {
                    State = ZVisionConveyorGroupState.ReadingGroup;
                    entryFrames = 0;
                    exitFrames = 0;
                    return BuildUpdate(true, null, occupiedRoiNumbers, "그룹 판독 중");
                }

                return BuildUpdate(false, null, occupiedRoiNumbers, $"그룹 입장 확인 중 ({entryFrames}/{EntryConfirmFrameCount})");
            }

            // A frame with fewer than three ROIs occupied restarts entry and discards its votes.
            // The baseline drifts only on fully empty frames, so partial occupancy never pulls it.
            entryFrames = 0;
            resultVotes.Clear();
            if (occupiedRoiNumbers.Length == 0)
            {
                AdaptBaseline(latestByRoi);
            }

            return BuildUpdate(false, null, occupiedRoiNumbers, "그룹 입장 대기");
        }

        // ReadingGroup counts votes on every frame, including empty exit frames where decoding
        // still succeeds.
        AccumulateResults(latestByRoi);
        if (occupiedRoiNumbers.Length == 0)
        {
            exitFrames++;
            if (exitFrames >= ExitConfirmFrameCount)
            {
                var completed = CompleteGroup();
                State = ZVisionConveyorGroupState.WaitingForGroup;
                entryFrames = 0;
                exitFrames = 0;
                return BuildUpdate(false, completed, occupiedRoiNumbers, $"그룹 {completed.GroupNumber:N0} 판독 완료");
            }

            return BuildUpdate(false, null, occupiedRoiNumbers, $"그룹 퇴장 확인 중 ({exitFrames}/{ExitConfirmFrameCount})");
        }

        // Any occupied frame restarts the exit count, so gaps shorter than five frames keep the
        // group open.
        exitFrames = 0;
        return BuildUpdate(false, null, occupiedRoiNumbers, "그룹 판독 중");
    }

    private void Calibrate(IReadOnlyList<ZVisionRoiFrameAnalysis> analyses)
    {
        foreach (var analysis in analyses)
        {
            baselineLuminanceSum[analysis.RoiNumber] =
                baselineLuminanceSum.GetValueOrDefault(analysis.RoiNumber) + analysis.AverageLuminance;
        }

        baselineFrames++;
        if (baselineFrames < BaselineFrameCount)
        {
            return;
        }

        foreach (var roiNumber in Enumerable.Range(1, 3))
        {
            // baselineFrames equals BaselineFrameCount here, so each value is that ROI's mean over
            // the calibration frames.
            baselineLuminance[roiNumber] = baselineLuminanceSum.GetValueOrDefault(roiNumber) / baselineFrames;
        }

        State = ZVisionConveyorGroupState.WaitingForGroup;
    }

    private bool IsOccupied(ZVisionRoiFrameAnalysis analysis)
    {
        // Before calibration finishes there is no baseline, so no ROI counts as occupied.
        if (!baselineLuminance.TryGetValue(analysis.RoiNumber, out var baseline))
        {
            return false;
        }

        return Math.Abs(analysis.AverageLuminance - baseline) >= OccupancyLuminanceDelta;
    }

    private void AdaptBaseline(IReadOnlyList<ZVisionRoiFrameAnalysis> analyses)
    {
        foreach (var analysis in analyses)
        {
            if (!baselineLuminance.TryGetValue(analysis.RoiNumber, out var current))
            {
                continue;
            }

            baselineLuminance[analysis.RoiNumber] =
                current * (1 - BaselineAdaptationRate) +
                analysis.AverageLuminance * BaselineAdaptationRate;
        }
    }

    private void AccumulateResults(IEnumerable<ZVisionRoiFrameAnalysis> analyses)
    {
        // Only successful, non-blank values vote; ordinal keys mean values differing only in case
        // are counted separately.
        var successful = analyses.Where(analysis => analysis.Result.Success && !string.IsNullOrWhiteSpace(analysis.Result.Value));
        foreach (var analysis in successful)
        {
            if (!resultVotes.TryGetValue(analysis.RoiNumber, out var votes))
            {
                votes = new Dictionary<string, int>(StringComparer.Ordinal);
                resultVotes[analysis.RoiNumber] = votes;
            }

            votes[analysis.Result.Value] = votes.GetValueOrDefault(analysis.Result.Value) + 1;
        }
    }

    private ZVisionCompletedConveyorGroup CompleteGroup()
    {
        var results = Enumerable.Range(1, 3).ToDictionary(roiNumber => roiNumber, BuildBestResult);
        var completed = new ZVisionCompletedConveyorGroup(
            nextGroupNumber++,
            DateTimeOffset.Now,
            results);
        // Clearing votes after the snapshot makes the next BuildUpdate report every ROI as unread.
        resultVotes.Clear();
        return completed;
    }

    /// <summary>
    /// Highest count wins, and a tie goes to the ordinally smallest value. Example: {"B":2, "A":2,
    /// "C":1} gives "A". An ROI with no votes gives NotFound("Unread").
    /// </summary>
    private ZVisionRoiQrResult BuildBestResult(int roiNumber)
    {
        if (!resultVotes.TryGetValue(roiNumber, out var votes) || votes.Count == 0)
        {
            return ZVisionRoiQrResult.NotFound("Unread");
        }

        var best = votes
            .OrderByDescending(pair => pair.Value)
            .ThenBy(pair => pair.Key, StringComparer.Ordinal)
            .First();
        return ZVisionRoiQrResult.Found(best.Key);
    }

    private ZVisionConveyorTrackerUpdate BuildUpdate(
        bool groupStarted,
        ZVisionCompletedConveyorGroup? completedGroup,
        IReadOnlyList<int> occupiedRoiNumbers,
        string message)
    {
        // Live results come from the current votes, so during entry confirmation they already show
        // the candidate group's values.
        var liveResults = Enumerable.Range(1, 3).ToDictionary(roiNumber => roiNumber, BuildBestResult);
        return new ZVisionConveyorTrackerUpdate(
            State,
            groupStarted,
            liveResults,
            occupiedRoiNumbers,
            completedGroup,
            message);
    }
}
