/*
 * Backs the main window by turning events from the broadcast client service, the auto-update
 * service and the log dispatcher into bindable properties and collections. It also exposes
 * commands for refreshing schedules, logging in to fetch stores, applying a store's API key and
 * forcing an update. Every event handler posts its work to the Avalonia UI thread before touching
 * bound state. Derived flags such as CanFetchStores and IsProvisioningVisible have no backing
 * field, so the generated change hooks raise their notifications by hand. Dispose detaches all six
 * handlers and disposes the broadcast service, but not the update service or the log.
 */
using System.Collections.ObjectModel;
using BroadcastClient.Models;
using BroadcastClient.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace BroadcastClient.ViewModels;

public sealed partial class MainWindowViewModel : ViewModelBase, IDisposable
{
    private readonly BroadcastClientService _service;
    private readonly LogDispatcher _log;
    private readonly ProvisioningApi _provisioning;
    [ObservableProperty] private ScheduleViewModel? _selectedSchedule;
    [ObservableProperty] private StoreOption? _selectedStore;
    /// <summary>
    /// Mirrors _service.HasCredentials: it is set at construction, after ApplyStore, and whenever
    /// CredentialsChanged fires.
    /// </summary>
    [ObservableProperty] private bool _isProvisioned;
    [ObservableProperty] private bool _isLoginBusy;
    [ObservableProperty] private bool _isDownloadVisible;
    [ObservableProperty] private bool _isUpdateBusy;
    [ObservableProperty] private bool _isUpdateVisible;
    /// <summary>
    /// Percent from 0 to 100 for the progress bar, derived in ApplyUpdateStatus from a fractional
    /// progress value.
    /// </summary>
    [ObservableProperty] private double _updateProgress;
    [ObservableProperty] private bool _isUpdateIndeterminate;

    private readonly AutoUpdateService _autoUpdateService;

    public IAsyncRelayCommand RefreshSchedulesCommand { get; }
    public IAsyncRelayCommand FetchStoresCommand { get; }
    public IRelayCommand ApplyStoreCommand { get; }
    public IAsyncRelayCommand UpdateNowCommand { get; }

    public ObservableCollection<ScheduleViewModel> Schedules { get; } = new();
    public ObservableCollection<LogEntryViewModel> Logs { get; } = new();
    public ObservableCollection<StoreOption> Stores { get; } = new();

    [ObservableProperty] private string _statusText = "Starting...";
    [ObservableProperty] private string _scheduleCountText = string.Empty;
    [ObservableProperty] private string _selectedScheduleDetails = string.Empty;
    [ObservableProperty] private string _loginId = string.Empty;
    [ObservableProperty] private string _password = string.Empty;
    [ObservableProperty] private string _loginStatus = string.Empty;
    [ObservableProperty] private string _downloadStatusText = string.Empty;
    [ObservableProperty] private string _updateStatusText = string.Empty;

    public MainWindowViewModel(BroadcastClientService service, LogDispatcher log, AutoUpdateService autoUpdateService)
    {
        _service = service;
        _log = log;
        _autoUpdateService = autoUpdateService;
        // The config is read through a delegate, so each provisioning call sees the service's
        // current config rather than the one present at construction.
        _provisioning = new ProvisioningApi(() => _service.CurrentConfig, _log);

        RefreshSchedulesCommand = new AsyncRelayCommand(_service.RefreshSchedulesAsync);
        FetchStoresCommand = new AsyncRelayCommand(FetchStoresAsync);
        ApplyStoreCommand = new RelayCommand(ApplyStore);
        // Disabled while an update runs; OnIsUpdateBusyChanged makes the command re-query this
        // predicate.
        UpdateNowCommand = new AsyncRelayCommand(TriggerUpdateAsync, () => !IsUpdateBusy);

        _service.StatusChanged += OnStatusChanged;
        _service.SchedulesUpdated += OnSchedulesUpdated;
        _service.CredentialsChanged += OnCredentialsChanged;
        _service.DownloadStatusChanged += OnDownloadStatusChanged;
        _autoUpdateService.UpdateStatusChanged += OnUpdateStatusChanged;
        _log.EntryAdded += OnLogAdded;

        // Initial state is pulled once here, and later changes arrive through the events
        // subscribed above. ApplyUpdateStatus runs on the constructing thread rather than being
        // posted.
        IsProvisioned = _service.HasCredentials;
        ApplyUpdateStatus(_autoUpdateService.Status);
        StatusText = $"설정 파일: {_service.ConfigPath}";
    }

    public bool IsProvisioningVisible => !IsProvisioned;
    /// <summary>
    /// Computed from three observable properties, so each of their change hooks below raises
    /// CanFetchStores.
    /// </summary>
    public bool CanFetchStores => !IsLoginBusy
        && !string.IsNullOrWhiteSpace(LoginId)
        && !string.IsNullOrWhiteSpace(Password);
    public bool CanApplyStore => !IsLoginBusy && SelectedStore is not null;

    partial void OnSelectedScheduleChanged(ScheduleViewModel? value)
    {
        if (value is null)
        {
            SelectedScheduleDetails = string.Empty;
            return;
        }

        SelectedScheduleDetails = value.Details;
    }

    partial void OnLoginIdChanged(string value)
    {
        OnPropertyChanged(nameof(CanFetchStores));
    }

    partial void OnPasswordChanged(string value)
    {
        OnPropertyChanged(nameof(CanFetchStores));
    }

    partial void OnSelectedStoreChanged(StoreOption? value)
    {
        OnPropertyChanged(nameof(CanApplyStore));
    }

    partial void OnIsProvisionedChanged(bool value)
    {
        OnPropertyChanged(nameof(IsProvisioningVisible));
    }

    partial void OnIsLoginBusyChanged(bool value)
    {
        OnPropertyChanged(nameof(CanFetchStores));
        OnPropertyChanged(nameof(CanApplyStore));
    }

    partial void OnIsUpdateBusyChanged(bool value)
    {
        UpdateNowCommand.NotifyCanExecuteChanged();
    }

    private void OnStatusChanged(string status)
    {
        // Posting keeps property writes on the UI thread, whichever thread raised the event.
        Avalonia.Threading.Dispatcher.UIThread.Post(() => StatusText = status);
    }

    private void OnSchedulesUpdated(IReadOnlyList<BroadcastSchedule> schedules)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // The list is rebuilt from scratch on each update. An existing selection is kept, and
            // the first item is chosen only when nothing was selected.
            Schedules.Clear();
            foreach (var schedule in schedules)
            {
                Schedules.Add(new ScheduleViewModel(schedule));
            }

            ScheduleCountText = $"총 {schedules.Count}건";
            if (Schedules.Count > 0 && SelectedSchedule is null)
            {
                SelectedSchedule = Schedules[0];
            }
        });
    }

    private void OnCredentialsChanged(bool hasCredentials)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => IsProvisioned = hasCredentials);
    }

    private void OnLogAdded(LogEntry entry)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            Logs.Add(new LogEntryViewModel(entry));
            // Caps the log at 400 entries, so adding the 401st drops the oldest.
            if (Logs.Count > 400)
            {
                Logs.RemoveAt(0);
            }
        });
    }

    private void OnDownloadStatusChanged(DownloadStatus status)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
        {
            // With nothing downloading and nothing queued, the panel is hidden and its text
            // cleared.
            if (!status.IsDownloading && status.RemainingFiles <= 0)
            {
                IsDownloadVisible = false;
                DownloadStatusText = string.Empty;
                return;
            }

            IsDownloadVisible = true;
            // Falls back to the remaining count when the total is unknown; for example, TotalFiles
            // 0 with 3 remaining shows 3/3.
            var total = status.TotalFiles > 0 ? status.TotalFiles : status.RemainingFiles;

            if (status.IsDownloading)
            {
                // filePart opens a parenthesis that extra closes after the percent. CurrentFile
                // a.mp3 with Percent 42.4 yields " (a.mp3 42%)", and with no file name only " 42%"
                // is appended.
                var filePart = string.IsNullOrWhiteSpace(status.CurrentFile) ? string.Empty : $" ({status.CurrentFile}";
                var percentPart = status.Percent.HasValue ? $" {status.Percent.Value:0}%" : string.Empty;
                var extra = string.IsNullOrWhiteSpace(filePart) ? percentPart : $"{filePart}{percentPart})";
                DownloadStatusText = $"다운로드 중: {status.ActiveDownloads}개 진행, 남은 {status.RemainingFiles}/{total}{extra}";
            }
            else
            {
                DownloadStatusText = $"다운로드 대기: {status.RemainingFiles}/{total}";
            }
        });
    }

    private void OnUpdateStatusChanged(UpdateStatus status)
    {
        Avalonia.Threading.Dispatcher.UIThread.Post(() => ApplyUpdateStatus(status));
    }

    private void ApplyUpdateStatus(UpdateStatus status)
    {
        // Busy is applied before the Idle check, so the update command's availability follows the
        // status even when the stage is Idle.
        IsUpdateBusy = status.IsBusy;

        if (status.Stage == UpdateStage.Idle)
        {
            IsUpdateVisible = false;
            UpdateStatusText = string.Empty;
            UpdateProgress = 0;
            IsUpdateIndeterminate = false;
            return;
        }

        IsUpdateVisible = true;
        UpdateStatusText = string.IsNullOrWhiteSpace(status.Message)
            ? GetDefaultUpdateMessage(status.Stage)
            : status.Message;

        if (status.Progress.HasValue)
        {
            // Progress is treated as a fraction: 0.37 becomes 37, and values outside 0..1 are
            // clamped, so 1.2 shows 100.
            UpdateProgress = Math.Clamp(status.Progress.Value * 100, 0, 100);
            IsUpdateIndeterminate = false;
        }
        else
        {
            UpdateProgress = 0;
            // Without a progress value, the bar is indeterminate only while the updater reports
            // busy.
            IsUpdateIndeterminate = status.IsBusy;
        }
    }

    private static string GetDefaultUpdateMessage(UpdateStage stage)
    {
        // Extracting and Preparing share one message, and any stage not listed maps to an empty
        // string.
        return stage switch
        {
            UpdateStage.Checking => "업데이트 확인 중",
            UpdateStage.Downloading => "업데이트 다운로드 중",
            UpdateStage.Extracting => "업데이트 준비 중",
            UpdateStage.Preparing => "업데이트 준비 중",
            UpdateStage.Launching => "업데이트 실행 중",
            UpdateStage.Completed => "업데이트 확인 완료",
            UpdateStage.Failed => "업데이트 실패",
            _ => string.Empty
        };
    }

    public void Dispose()
    {
        _service.StatusChanged -= OnStatusChanged;
        _service.SchedulesUpdated -= OnSchedulesUpdated;
        _service.CredentialsChanged -= OnCredentialsChanged;
        _service.DownloadStatusChanged -= OnDownloadStatusChanged;
        _autoUpdateService.UpdateStatusChanged -= OnUpdateStatusChanged;
        _log.EntryAdded -= OnLogAdded;
        // The view model disposes the broadcast service it was given; the update service and log
        // dispatcher are not disposed here.
        _service.Dispose();
    }

    public void ToggleMaintenanceMode()
    {
        _service.ToggleMaintenanceMode();
    }

    private async Task FetchStoresAsync()
    {
        // The command was created without a CanExecute predicate, so the guard is checked here,
        // and an empty id or password only sets a prompt.
        if (!CanFetchStores)
        {
            LoginStatus = "아이디와 비밀번호를 입력해 주세요.";
            return;
        }

        // IsLoginBusy turns off both store flags until the finally block clears it, even if the
        // provisioning call throws; the exception itself is not caught here.
        IsLoginBusy = true;
        LoginStatus = "매장 목록을 불러오는 중...";

        try
        {
            var result = await _provisioning.FetchStoresAsync(LoginId, Password, CancellationToken.None);
            // The previous list is cleared before the result is checked, so an empty lookup leaves
            // Stores empty and shows the result's error message or a default no-stores message.
            Stores.Clear();
            foreach (var store in result.Stores)
            {
                Stores.Add(store);
            }

            if (Stores.Count == 0)
            {
                LoginStatus = result.ErrorMessage ?? "등록된 매장이 없습니다.";
            }
            else
            {
                // Preselecting the first store enables CanApplyStore through
                // OnSelectedStoreChanged.
                SelectedStore = Stores[0];
                LoginStatus = $"매장 {Stores.Count}건 확인";
            }
        }
        finally
        {
            IsLoginBusy = false;
        }
    }

    private void ApplyStore()
    {
        if (SelectedStore is null)
        {
            LoginStatus = "매장을 선택해 주세요.";
            return;
        }

        // HasCredentials is read back from the service rather than assumed true after the key
        // update, and the password is cleared once a key is applied.
        _service.UpdateApiKey(SelectedStore.ApiKey);
        IsProvisioned = _service.HasCredentials;
        Password = string.Empty;
        LoginStatus = "설정 완료. 연결 중...";
    }

    private async Task TriggerUpdateAsync()
    {
        // Repeats the command's CanExecute check for direct calls. Any exception from the forced
        // update is logged as a warning instead of escaping the command.
        if (IsUpdateBusy)
        {
            return;
        }

        try
        {
            await _autoUpdateService.ForceUpdateAsync();
            _log.Info("Manual update check complete.");
        }
        catch (Exception ex)
        {
            _log.Warn($"Manual update failed: {ex.Message}");
        }
    }
}
