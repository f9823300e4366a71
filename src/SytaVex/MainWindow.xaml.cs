/*
 * Runs a sequential laser marking job from the operator's inputs (base number, sequence and object
 * name). Each number goes through App.AgentsClient, which must accept it and then report
 * completion before the loop records it in the local marking store and moves on. The store's
 * runtime state holds the next start values and an in-flight marking number. A number is marked in
 * flight before sending and completed only after a matching completion reply, so a leftover
 * in-flight number means a mark with an unknown outcome, and the operator must confirm it before
 * new work or agent values are applied. _markingTask and _markingCancellationTokenSource mark a
 * running job: Start sets them, its finally block clears them, and Stop and window closing cancel
 * through them.
 */
using System;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Ralmenix.Shared;

namespace SytaVex;

public partial class MainWindow : Window
{
    /// <summary>
    /// Fallback object name, used when the saved runtime state has a blank object name.
    /// </summary>
    private const string DefaultObjectName = "2D,TEXT";

    /// <summary>
    /// Holds the runtime state, the in-flight record and the completed records counted as pending;
    /// it is also handed to the sync window.
    /// </summary>
    private readonly SytaVexMarkingStore _markingStore;
    private readonly SytaVexMachineIdentifierStore _machineIdentifierStore;
    /// <summary>
    /// Non-null from the moment Start passes its input checks until Start's finally block, so it
    /// also covers the connect phase before _markingTask exists.
    /// </summary>
    private CancellationTokenSource? _markingCancellationTokenSource;
    /// <summary>
    /// Non-null only while the marking loop runs; several handlers use a null check on it to refuse
    /// overlapping work.
    /// </summary>
    private Task? _markingTask;
    /// <summary>
    /// Set by Window_Closing so that Start's finally block closes the window once the stop has
    /// finished.
    /// </summary>
    private bool _closeAfterStop;
    /// <summary>
    /// Read by SetMarkingUiState and by the agent lookup's finally block, so a lookup that ends
    /// during a shutdown does not re-enable Start.
    /// </summary>
    private bool _isGarvaRoShutdownRunning;

    public MainWindow()
    {
        InitializeComponent();
        _markingStore = new SytaVexMarkingStore();
        _machineIdentifierStore = new SytaVexMachineIdentifierStore();
        LaserIdentifierComboBox.ItemsSource = SytaVexMachineIdentifierStore.AllowedValues;
        LaserIdentifierComboBox.SelectedItem = _machineIdentifierStore.LoadOrDefault();
        // Loading is deferred to Loaded because it awaits the agent, which the constructor cannot
        // do.
        Loaded += MainWindow_Loaded;
    }

    private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // The in-flight number is read first so an unconfirmed mark blocks loading DalraRa values;
        // otherwise the agent's start values could overwrite the inputs while a mark may be
        // unresolved.
        SytaVexRuntimeState savedState = LoadSavedState();
        RefreshLocalHistory();
        if (string.IsNullOrWhiteSpace(savedState.InFlightMarkingNumber))
        {
            await TryApplyAgentsRuntimeContextAsync();
        }
        else
        {
            AgentStatusButton.Content = "마킹되지 않은 번호 우선 확인";
        }
        RefreshPreview();
    }

    private SytaVexRuntimeState LoadSavedState()
    {
        SytaVexRuntimeState state = _markingStore.GetRuntimeState();
        BaseNumberTextBox.Text = state.BaseNumber;
        // An out-of-range saved sequence falls back to 1; for example, a stored NextSequence of 0
        // shows "1".
        SequenceTextBox.Text = state.NextSequence is >= 1 and <= SytaVexMarkingNumber.MaximumSequence
            ? state.NextSequence.ToString()
            : "1";
        ObjectNameTextBox.Text = string.IsNullOrWhiteSpace(state.ObjectName)
            ? DefaultObjectName
            : state.ObjectName;
        if (!string.IsNullOrWhiteSpace(state.InFlightMarkingNumber))
        {
            OperationStatusTextBlock.Text = $"마킹되지 않은 번호 확인 필요: {state.InFlightMarkingNumber}";
        }
        return state;
    }

    private async Task TryApplyAgentsRuntimeContextAsync()
    {
        if (App.AgentsClient == null)
        {
            AgentStatusButton.Content = "DalraRa 확인 실패";
            return;
        }

        // Inputs and Start are locked while the agent is queried, so the operator cannot edit
        // values about to be overwritten or start marking with them.
        StartButton.IsEnabled = false;
        BaseNumberTextBox.IsEnabled = false;
        SequenceTextBox.IsEnabled = false;
        ObjectNameTextBox.IsEnabled = false;
        LaserIdentifierComboBox.IsEnabled = false;
        AgentStatusButton.IsEnabled = false;
        AgentStatusButton.Content = "DalraRa 기존값 확인 중";
        try
        {
            (bool isReady, string message) = await App.EnsureDalraRaReadyAsync(CancellationToken.None);
            if (!isReady)
            {
                AgentStatusButton.Content = "DalraRa 확인 실패";
                return;
            }

            // IsSuccess separates a failed query from a successful one that simply has no saved
            // values (HasContext false).
            SytaVexRuntimeContextResult context = await App.AgentsClient.GetRuntimeContextAsync(CancellationToken.None);
            if (!context.IsSuccess)
            {
                AgentStatusButton.Content = "기존값 확인 실패";
                return;
            }
            if (!context.HasContext)
            {
                AgentStatusButton.Content = "DalraRa 기존값 없음";
                return;
            }

            // The agent's head, next start number and digit count are turned into a base number
            // and sequence; on failure the locally saved inputs stay as loaded.
            if (!SytaVexStartupValueResolver.TryResolve(
                    context.SerialHead,
                    context.NextStartNo,
                    context.Digits,
                    out SytaVexStartupValue startupValue))
            {
                AgentStatusButton.Content = "기존값 형식 불일치";
                return;
            }

            BaseNumberTextBox.Text = startupValue.BaseNumber;
            SequenceTextBox.Text = startupValue.Sequence.ToString();
            // A blank agent object name leaves the locally saved one in place.
            if (!string.IsNullOrWhiteSpace(context.ObjectName))
            {
                ObjectNameTextBox.Text = context.ObjectName;
            }

            AgentStatusButton.Content = "DalraRa 기존값 적용됨";
            OperationStatusTextBlock.Text = "DalraRa의 기존 레이저 준비값을 불러왔습니다.";
        }
        catch (Exception)
        {
            // Any exception only changes the label; the inputs keep whatever values they held
            // before.
            AgentStatusButton.Content = "기존값 확인 실패";
        }
        finally
        {
            // Controls are always re-enabled, even after early returns or errors, but Start and
            // the agent button stay disabled while a GarvaRo shutdown runs.
            StartButton.IsEnabled = !_isGarvaRoShutdownRunning;
            BaseNumberTextBox.IsEnabled = true;
            SequenceTextBox.IsEnabled = true;
            ObjectNameTextBox.IsEnabled = true;
            LaserIdentifierComboBox.IsEnabled = true;
            AgentStatusButton.IsEnabled = !_isGarvaRoShutdownRunning;
        }
    }

    private async void AgentStatusButton_Click(object sender, RoutedEventArgs e)
    {
        // Recovery and agent lookup are refused during marking or GarvaRo shutdown, because both
        // change the inputs and the stored runtime state.
        if (_markingTask != null || _isGarvaRoShutdownRunning)
        {
            return;
        }

        // The state is read again from the store rather than reused from load time, since a run
        // since then may have set or cleared the in-flight number.
        SytaVexRuntimeState runtimeState = _markingStore.GetRuntimeState();
        if (!string.IsNullOrWhiteSpace(runtimeState.InFlightMarkingNumber))
        {
            // If the operator declines, the in-flight record stays and nothing else changes.
            if (!TryClearInFlightForManualRecovery(runtimeState))
            {
                return;
            }
            AgentStatusButton.Content = "마킹되지 않은 번호 확인 완료";
            OperationStatusTextBlock.Text = "마킹되지 않은 번호를 확인하고 새 작업을 시작할 수 있습니다.";
            // After recovery this click stops; the agent values are fetched only on a later click.
            return;
        }

        await TryApplyAgentsRuntimeContextAsync();
    }

    private async void GarvaRoShutdownButton_Click(object sender, RoutedEventArgs e)
    {
        // Ignores repeat clicks while a shutdown is already running.
        if (_isGarvaRoShutdownRunning)
        {
            return;
        }
        if (_markingTask != null)
        {
            MessageBox.Show(
                this,
                "SytaVex 마킹을 먼저 중지한 뒤 GarvaRo 종료를 실행해 주세요.",
                "마킹 진행 중",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return;
        }

        MessageBoxResult answer = MessageBox.Show(
            this,
            "ZWorks의 레이저 연결을 강제로 해제하고 실행 중인 ZWorks를 종료하시겠습니까?",
            "GarvaRo 연결 해제 및 종료",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return;
        }

        // The flag is set before SetMarkingUiState(false) so that call disables the agent and
        // shutdown buttons; Start is then disabled explicitly because that call enables it.
        _isGarvaRoShutdownRunning = true;
        SetMarkingUiState(false);
        StartButton.IsEnabled = false;
        GarvaRoShutdownButton.Content = "GarvaRo 종료 중";
        OperationStatusTextBlock.Text = "GarvaRo 레이저 연결 해제 및 종료 처리 중";
        try
        {
            (bool isReady, string agentsMessage) =
                await App.EnsureDalraRaReadyAsync(CancellationToken.None);
            // When DalraRa is not ready, a failed result is built locally so the GarvaRo shutdown
            // still runs and both messages reach the operator.
            InterAppBridgeResultPayload forceDisconnectResult = isReady &&
                                                                App.AgentsClient != null
                ? await App.AgentsClient.ForceDisconnectGarvaRoAsync(CancellationToken.None)
                : InterAppBridgeResultPayload.Create(
                    "laserForceDis",
                    false,
                    agentsMessage,
                    "DALRARA_UNAVAILABLE",
                    null);

            // A missing service produces a failed result instead of skipping the step, so the
            // combined message still reports it.
            GarvaRoShutdownResult shutdownResult = App.WorksShutdownService == null
                ? new GarvaRoShutdownResult(false, false, false, "GarvaRo 종료 서비스가 준비되지 않았습니다.")
                : await App.WorksShutdownService.ShutdownAsync(CancellationToken.None);

            // A warning is shown if either the force disconnect or the shutdown failed, even when
            // the other succeeded.
            bool hasWarning = !forceDisconnectResult.Success || !shutdownResult.IsSuccess;
            string statusText = forceDisconnectResult.Message + "\n" + shutdownResult.Message;
            // The dialog keeps the two messages on separate lines, while the one-line status text
            // joins them with a space.
            OperationStatusTextBlock.Text = statusText.Replace("\n", " ");
            MessageBox.Show(
                this,
                statusText,
                hasWarning ? "GarvaRo 종료 확인 필요" : "GarvaRo 종료 완료",
                MessageBoxButton.OK,
                hasWarning ? MessageBoxImage.Warning : MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            OperationStatusTextBlock.Text = "GarvaRo 종료 처리 중 오류가 발생했습니다.";
            MessageBox.Show(this, ex.Message, "GarvaRo 종료 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            // The flag is cleared before SetMarkingUiState(false) so that call re-enables the
            // agent and shutdown buttons along with Start.
            _isGarvaRoShutdownRunning = false;
            GarvaRoShutdownButton.Content = "GarvaRo 종료";
            SetMarkingUiState(false);
        }
    }

    private async void StartButton_Click(object sender, RoutedEventArgs e)
    {
        // A run already in progress makes the click a no-op.
        if (_markingTask != null)
        {
            return;
        }
        if (!TryReadMarkingInput(out SytaVexMarkingValue initialValue, out string objectName, out string laserIdentifier))
        {
            return;
        }
        // Declining the in-flight confirmation aborts before any connection is made.
        if (!TryClearInFlightForManualRecovery(_markingStore.GetRuntimeState()))
        {
            return;
        }

        // The UI is locked before the first await, so a second Start click or an edit cannot slip
        // in while connecting.
        SetMarkingUiState(true);
        OperationStatusTextBlock.Text = "DalraRa 연결 확인 중";
        _markingCancellationTokenSource = new CancellationTokenSource();
        CancellationToken cancellationToken = _markingCancellationTokenSource.Token;

        try
        {
            (bool isReady, string message) = await App.EnsureDalraRaReadyAsync(cancellationToken);
            // Early returns still pass through the finally block, which cancels pending data,
            // disconnects and unlocks the UI.
            if (!isReady || App.AgentsClient == null)
            {
                MessageBox.Show(message, "DalraRa 연결 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            AgentStatusButton.Content = "DalraRa 연결됨";

            InterAppBridgeResultPayload connectResult =
                await App.AgentsClient.ConnectAsync(cancellationToken);
            if (!connectResult.Success)
            {
                MessageBox.Show(connectResult.Message, "레이저 연결 실패", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The start values are stored before the loop, so they persist as the runtime state
            // before the first number is sent.
            _markingStore.SaveRuntimeState(initialValue.BaseNumber, initialValue.Sequence, objectName);
            _markingTask = RunMarkingLoopAsync(
                initialValue.BaseNumber,
                initialValue.Sequence,
                objectName,
                laserIdentifier,
                cancellationToken);
            // Exceptions from the loop, including cancellation, surface here and reach the catch
            // blocks below.
            await _markingTask;
        }
        catch (OperationCanceledException)
        {
            // Reached when Stop or window closing cancels the token, either while connecting or
            // during the loop.
            OperationStatusTextBlock.Text = "마킹이 중지되었습니다.";
        }
        catch (Exception ex)
        {
            OperationStatusTextBlock.Text = $"마킹 오류: {ex.Message}";
            MessageBox.Show(ex.Message, "마킹 오류", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            if (App.AgentsClient != null)
            {
                // Pending data waits are cancelled before disconnecting, so nothing is left
                // waiting on a connection being closed.
                App.AgentsClient.CancelPendingData("사용자가 마킹을 중지했습니다.");
                try
                {
                    await App.AgentsClient.DisconnectAsync(CancellationToken.None);
                }
                catch
                {
                    // Best effort disconnect.
                }
            }

            // These are cleared together, which is what lets Stop and Window_Closing see that no
            // run is active.
            _markingTask = null;
            _markingCancellationTokenSource?.Dispose();
            _markingCancellationTokenSource = null;
            SetMarkingUiState(false);
            RefreshLocalHistory();
            if (_closeAfterStop)
            {
                // Close raises Closing again, and because _closeAfterStop is true that handler
                // returns without cancelling.
                Close();
            }
        }
    }

    private async Task RunMarkingLoopAsync(
        string baseNumber,
        int startSequence,
        string objectName,
        string laserIdentifier,
        CancellationToken cancellationToken)
    {
        int sequence = startSequence;
        while (sequence <= SytaVexMarkingNumber.MaximumSequence)
        {
            // Checked at the top of each number; the send and both result waits also take the
            // token, so a stop can interrupt mid-number.
            cancellationToken.ThrowIfCancellationRequested();

            // Sequences are zero-padded to four digits, for example 7 becomes "0007", and
            // TryCreate validates the combination again.
            if (!SytaVexMarkingNumber.TryCreate(baseNumber, sequence.ToString("D4"), out SytaVexMarkingValue value, out string error))
            {
                throw new InvalidOperationException(error);
            }

            CurrentMarkingNumberTextBlock.Text = value.MarkingNumber;
            OperationStatusTextBlock.Text = $"DS 전송 중: {value.MarkingNumber}";
            // The number is recorded as in flight before sending; if the process ends before
            // CompleteInFlight, the leftover number triggers the confirmation prompt on the next
            // load or Start.
            _markingStore.MarkInFlight(value, objectName);

            SytaVexDataOperation operation =
                await App.AgentsClient!.SendDataAsync(value.MarkingNumber, objectName, cancellationToken);
            InterAppBridgeResultPayload acceptedResult =
                await operation.Accepted.WaitAsync(cancellationToken);
            if (!acceptedResult.Success)
            {
                // A send rejected before acceptance clears the in-flight record here, whereas
                // failures after acceptance leave it set for the operator to confirm.
                _markingStore.ClearInFlightForManualRecovery();
                throw new InvalidOperationException(acceptedResult.Message);
            }

            OperationStatusTextBlock.Text = $"마킹 완료 확인 중: {value.MarkingNumber}";
            InterAppBridgeResultPayload completedResult =
                await operation.Completed.WaitAsync(cancellationToken);
            if (!completedResult.Success)
            {
                // A failed completion throws without clearing the in-flight record, so the next
                // Start asks the operator to check the laser.
                throw new InvalidOperationException(completedResult.Message);
            }

            string completedMarkingNumber = SytaVexAgentsClient.ReadResultValue(completedResult);
            // An ordinal comparison rejects a completion reply carrying a different number; the
            // in-flight record stays set in that case too.
            if (!string.Equals(completedMarkingNumber, value.MarkingNumber, StringComparison.Ordinal))
            {
                throw new InvalidOperationException(
                    $"마킹 완료 번호가 현재 번호와 다릅니다. CURRENT={value.MarkingNumber}, RECEIVED={completedMarkingNumber}");
            }

            string completedAt = KstTime.NowIsoString();
            // Only here does a number move from in flight to completed, stamped with the
            // completion time and the marking machine identifier.
            _markingStore.CompleteInFlight(value, objectName, completedAt, laserIdentifier);
            LastCompletedTextBlock.Text = $"마지막 완료: {value.MarkingNumber} / {SytaVexTimestampFormatter.FormatForDisplay(completedAt)}";
            OperationStatusTextBlock.Text = $"마킹 완료: {value.MarkingNumber}";

            sequence++;
            // Updates the pending count after each completed number.
            RefreshLocalHistory();
            // After the maximum sequence has been marked, the loop stops here, so the sequence box
            // is never set to an out-of-range value.
            if (sequence > SytaVexMarkingNumber.MaximumSequence)
            {
                OperationStatusTextBlock.Text = "9999 마킹 완료 후 자동 정지했습니다.";
                break;
            }

            // The box shows the next sequence, so after a stop a new Start resumes from the first
            // unmarked number.
            SequenceTextBox.Text = sequence.ToString();
        }
    }

    private async void StopButton_Click(object sender, RoutedEventArgs e)
    {
        await StopMarkingAsync();
    }

    private async Task StopMarkingAsync()
    {
        // A null source means no run is active, so stopping is a no-op.
        if (_markingCancellationTokenSource == null)
        {
            return;
        }

        OperationStatusTextBlock.Text = "마킹 중지 처리 중";
        _markingCancellationTokenSource?.Cancel();
        // Cancelling pending data releases waits on acceptance or completion that might not
        // observe the token promptly.
        App.AgentsClient?.CancelPendingData("사용자가 마킹을 중지했습니다.");

        // The task is still null when the stop lands during the connect phase; Start's own awaits
        // observe the token in that case.
        if (_markingTask == null)
        {
            return;
        }

        try
        {
            // Errors are swallowed because StartButton_Click already reports them from the same
            // task.
            await _markingTask;
        }
        catch
        {
        }
    }

    private void SyncButton_Click(object sender, RoutedEventArgs e)
    {
        // The modal sync window shares the marking store, so the pending count is refreshed after
        // it closes.
        var syncWindow = new SyncWindow(_markingStore)
        {
            Owner = this
        };
        syncWindow.ShowDialog();
        if (!string.IsNullOrWhiteSpace(syncWindow.LastResultMessage))
        {
            OperationStatusTextBlock.Text = syncWindow.LastResultMessage;
        }
        RefreshLocalHistory();
    }

    private bool TryReadMarkingInput(
        out SytaVexMarkingValue value,
        out string objectName,
        out string laserIdentifier)
    {
        // A failed base number or sequence shows the validation error returned by TryCreate.
        if (!SytaVexMarkingNumber.TryCreate(BaseNumberTextBox.Text, SequenceTextBox.Text, out value, out string error))
        {
            objectName = string.Empty;
            laserIdentifier = string.Empty;
            MessageBox.Show(error, "입력 확인", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // The object name is trimmed, so a whitespace-only name is rejected as blank.
        objectName = ObjectNameTextBox.Text.Trim();
        if (string.IsNullOrWhiteSpace(objectName))
        {
            laserIdentifier = string.Empty;
            MessageBox.Show(
                "레이저 작업 파일의 오브젝트명을 입력해 주세요.",
                "입력 확인",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
        // The selected identifier must normalize to a valid value; the message asks for a letter
        // from A to Z.
        if (!SytaVexMachineIdentifierStore.TryNormalize(
                LaserIdentifierComboBox.SelectedItem?.ToString(),
                out laserIdentifier))
        {
            MessageBox.Show(
                "마킹기 구분자를 A부터 Z 사이에서 선택해 주세요.",
                "입력 확인",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            return false;
        }
        return true;
    }

    private void LaserIdentifierComboBox_SelectionChanged(
        object sender,
        SelectionChangedEventArgs e)
    {
        // A selection that does not normalize is ignored and nothing is saved.
        if (!SytaVexMachineIdentifierStore.TryNormalize(
                LaserIdentifierComboBox.SelectedItem?.ToString(),
                out string laserIdentifier))
        {
            return;
        }

        try
        {
            _machineIdentifierStore.Save(laserIdentifier);
            // The status text is only written once the window is loaded, so a selection change
            // raised during construction saves without a message.
            if (IsLoaded)
            {
                OperationStatusTextBlock.Text = $"마킹기 구분자 {laserIdentifier} 저장됨";
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                "마킹기 구분자 저장에 실패했습니다. " + ex.Message,
                "저장 실패",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void MarkingInput_TextChanged(object sender, TextChangedEventArgs e)
    {
        RefreshPreview();
    }

    private void RefreshPreview()
    {
        // TextChanged can fire during InitializeComponent before every named element exists, hence
        // the null checks here and on the text boxes.
        if (CurrentMarkingNumberTextBlock == null)
        {
            return;
        }
        // Any invalid input shows "-" instead of a partial number; the error text is discarded.
        if (SytaVexMarkingNumber.TryCreate(
                BaseNumberTextBox?.Text,
                SequenceTextBox?.Text,
                out SytaVexMarkingValue preview,
                out _))
        {
            CurrentMarkingNumberTextBlock.Text = preview.MarkingNumber;
        }
        else
        {
            CurrentMarkingNumberTextBlock.Text = "-";
        }
    }

    private void RefreshLocalHistory()
    {
        PendingCountTextBlock.Text = $"미동기화 {_markingStore.CountPending()}개";
    }

    /// <summary>
    /// Start and Stop are always opposites, and the agent and shutdown buttons also stay disabled
    /// while a GarvaRo shutdown runs.
    /// </summary>
    private void SetMarkingUiState(bool isMarking)
    {
        StartButton.IsEnabled = !isMarking;
        StopButton.IsEnabled = isMarking;
        BaseNumberTextBox.IsEnabled = !isMarking;
        SequenceTextBox.IsEnabled = !isMarking;
        ObjectNameTextBox.IsEnabled = !isMarking;
        LaserIdentifierComboBox.IsEnabled = !isMarking;
        SyncButton.IsEnabled = !isMarking;
        AgentStatusButton.IsEnabled = !isMarking && !_isGarvaRoShutdownRunning;
        GarvaRoShutdownButton.IsEnabled = !isMarking && !_isGarvaRoShutdownRunning;
    }

    /// <summary>
    /// Returns true when nothing is in flight or the operator confirms and the record is cleared,
    /// and false when the operator declines.
    /// </summary>
    private bool TryClearInFlightForManualRecovery(SytaVexRuntimeState runtimeState)
    {
        if (string.IsNullOrWhiteSpace(runtimeState.InFlightMarkingNumber))
        {
            return true;
        }

        MessageBoxResult answer = MessageBox.Show(
            this,
            "이전에 마킹되지 않은 번호가 있습니다.\n\n" +
            runtimeState.InFlightMarkingNumber + "\n\n" +
            "레이저 상태를 직접 확인한 뒤 현재 입력값으로 새 작업을 시작하시겠습니까?",
            "마킹되지 않은 번호 확인",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning);
        if (answer != MessageBoxResult.Yes)
        {
            return false;
        }

        _markingStore.ClearInFlightForManualRecovery();
        return true;
    }

    private async void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
    {
        // Closing proceeds when no run is active or when this is the close issued after a stop has
        // finished.
        if (_closeAfterStop || _markingCancellationTokenSource == null)
        {
            return;
        }

        // Cancel must be set before the first await, because the closing logic reads it as soon as
        // this handler yields.
        e.Cancel = true;
        _closeAfterStop = true;
        await StopMarkingAsync();
    }
}
