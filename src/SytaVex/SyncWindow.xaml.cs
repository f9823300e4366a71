/*
 * A window for managing the local marking history and sending pending records to a sync API
 * address. The constructor fills the address box with the saved endpoint, then shows the pending
 * count and the recent entries. The clean, sync and save handlers each write their outcome to
 * LastResultMessage and to the status text. Sync and save check the address through
 * TryReadEndpoint first. While a sync is running, the shared isSyncing flag disables every input
 * and stops the window from closing, and the history view is refreshed after each sync.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace SytaVex
{
    public partial class SyncWindow : Window
    {
        private readonly SytaVexMarkingStore markingStore;
        private readonly SytaVexSyncService syncService = new SytaVexSyncService();
        private readonly SytaVexSyncEndpointStore endpointStore = new SytaVexSyncEndpointStore();
        /// <summary>
        /// Only SetSyncUiState changes this flag. Window_Closing reads it to refuse closing while a
        /// sync is running.
        /// </summary>
        private bool isSyncing;
        /// <summary>
        /// Holds the text of the last clean, sync or save outcome. It stays empty, or keeps its old
        /// value, when a handler returns early because the user declined or the address was
        /// invalid.
        /// </summary>
        public string LastResultMessage { get; private set; } = string.Empty;

        internal SyncWindow(SytaVexMarkingStore markingStore)
        {
            InitializeComponent();
            this.markingStore = markingStore;
            // The saved address is only displayed here; it is not validated until an action reads
            // it.
            SyncEndpointTextBox.Text = endpointStore.LoadOrDefault();
            RefreshLocalHistory();
        }

        private void CleanButton_Click(object sender, RoutedEventArgs e)
        {
            // The default button is No, so pressing Enter does not delete. The warning says
            // unsynced history is lost too, while server data and the current marking settings
            // remain.
            var confirmed = MessageBox.Show(
                this,
                "로컬 마킹 이력을 전체 삭제합니다.\n\n" +
                "동기화되지 않은 이력도 삭제되며 복구할 수 없습니다.\n" +
                "서버에 저장된 자료와 현재 마킹 설정은 삭제되지 않습니다.\n\n" +
                "계속하시겠습니까?",
                "전체 클린 확인",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);

            if (confirmed != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                // The returned count is shown in the message. RefreshLocalHistory then updates the
                // pending count and the list to match the emptied store.
                var deletedCount = markingStore.ClearAllHistory();
                LastResultMessage = $"로컬 마킹 이력 {deletedCount}개를 삭제했습니다.";
                SyncStatusTextBlock.Text = LastResultMessage;
                RefreshLocalHistory();
                MessageBox.Show(this, LastResultMessage, "전체 클린 완료", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                LastResultMessage = "로컬 마킹 이력 삭제에 실패했습니다. " + exception.Message;
                SyncStatusTextBlock.Text = LastResultMessage;
                MessageBox.Show(this, LastResultMessage, "전체 클린 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// The finally block re-enables the controls and refreshes the history whether the sync
        /// succeeds, returns a failure result or throws.
        /// </summary>
        private async void SyncButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadEndpoint(out var endpoint))
            {
                return;
            }

            SetSyncUiState(true);
            SyncStatusTextBlock.Text = "서버 동기화 준비 중";

            // Progress created on the UI thread posts its callback back to that thread, so the
            // lambda can update the text block. For example, AttemptedCount 5 and SyncedCount 3
            // show 5 attempted and 3 completed.
            var progress = new Progress<SytaVexSyncProgress>(value =>
            {
                SyncStatusTextBlock.Text = $"서버 동기화 중: 시도 {value.AttemptedCount}개 / 완료 {value.SyncedCount}개";
            });

            try
            {
                // No cancellation is offered; instead, Window_Closing blocks closing until the
                // sync ends.
                var result = await syncService.SyncPendingAsync(
                    markingStore,
                    endpoint,
                    progress,
                    CancellationToken.None);

                LastResultMessage = result.Message;
                SyncStatusTextBlock.Text = result.Message;
                // IsSuccess selects both the dialog title and its icon, information or warning.
                MessageBox.Show(
                    this,
                    result.Message,
                    result.IsSuccess ? "서버 동기화" : "서버 동기화 실패",
                    MessageBoxButton.OK,
                    result.IsSuccess ? MessageBoxImage.Information : MessageBoxImage.Warning);
            }
            finally
            {
                SetSyncUiState(false);
                RefreshLocalHistory();
            }
        }

        private void SaveEndpointButton_Click(object sender, RoutedEventArgs e)
        {
            if (!TryReadEndpoint(out var endpoint))
            {
                return;
            }

            try
            {
                endpointStore.Save(endpoint);
                SyncEndpointTextBox.Text = endpoint.AbsoluteUri;
                LastResultMessage = "동기화 API 주소를 저장했습니다.";
                SyncStatusTextBlock.Text = LastResultMessage;
                MessageBox.Show(
                    this,
                    LastResultMessage + "\n\n" + endpoint.AbsoluteUri,
                    "저장 완료",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception exception)
            {
                LastResultMessage = "동기화 API 주소 저장에 실패했습니다. " + exception.Message;
                SyncStatusTextBlock.Text = LastResultMessage;
                MessageBox.Show(this, LastResultMessage, "저장 실패", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Validation is delegated to SytaVexSyncService.TryCreateEndpoint. On failure the user is
        /// warned and focus returns to the address box.
        /// </summary>
        private bool TryReadEndpoint(out Uri endpoint)
        {
            if (SytaVexSyncService.TryCreateEndpoint(SyncEndpointTextBox.Text, out endpoint))
            {
                return true;
            }

            // Sets endpoint to null so callers get null on failure whatever the failed parse left
            // in it.
            endpoint = null;
            MessageBox.Show(
                this,
                "동기화 API 주소를 http:// 또는 https://로 시작하는 올바른 주소로 입력해 주세요.",
                "입력 확인",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
            SyncEndpointTextBox.Focus();
            return false;
        }

        private void RefreshLocalHistory()
        {
            PendingCountTextBlock.Text = $"미동기화 {markingStore.CountPending()}개";
            // Shows up to 20 recent entries, each formatted as "[laser]  display time  marking
            // number".
            RecentHistoryListBox.ItemsSource = markingStore.GetRecent(20)
                .Select(item => $"[{item.LaserIdentifier}]  " +
                                $"{SytaVexTimestampFormatter.FormatForDisplay(item.MarkedAt)}  " +
                                item.MarkingNumber)
                .ToArray();
        }

        /// <summary>
        /// Disabling all four inputs together stops a clean, save or second sync from starting
        /// during a running sync.
        /// </summary>
        private void SetSyncUiState(bool isRunning)
        {
            isSyncing = isRunning;
            CleanButton.IsEnabled = !isRunning;
            SyncButton.IsEnabled = !isRunning;
            SaveEndpointButton.IsEnabled = !isRunning;
            SyncEndpointTextBox.IsEnabled = !isRunning;
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (!isSyncing)
            {
                return;
            }

            // Setting Cancel keeps the window open while the sync is running; when no sync is
            // running, the close proceeds unchanged.
            e.Cancel = true;
            MessageBox.Show(
                this,
                "서버 동기화가 끝난 뒤 창을 닫아 주세요.",
                "서버 동기화 중",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
    }
}
