/*
 * Maps an UpdateStatus onto four bindable properties for an update progress window. The
 * ObservableProperty fields make the toolkit generate public properties that raise change
 * notifications. Each Apply call replaces all four values from one status and shows either a
 * determinate percentage or, when no fraction is given, an optional indeterminate bar.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using BroadcastClient.Models;

namespace BroadcastClient.ViewModels
{
    public sealed partial class UpdateWindowViewModel : ViewModelBase
    {
        [ObservableProperty]
        private string _statusText = string.Empty;

        [ObservableProperty]
        private double _progress;

        [ObservableProperty]
        private bool _isIndeterminate;

        [ObservableProperty]
        private string _progressText = string.Empty;

        public void Apply(UpdateStatus status)
        {
            // Blank or whitespace-only messages fall back to a stage-based default.
            StatusText = string.IsNullOrWhiteSpace(status.Message)
                ? GetDefaultUpdateMessage(status.Stage)
                : status.Message;

            if (status.Progress.HasValue)
            {
                // Progress arrives as a fraction: 0.456 becomes 45.6 and shows as "46%", and
                // values outside 0 to 1 are clamped to 0 or 100.
                Progress = Math.Clamp(status.Progress.Value * 100d, 0d, 100d);
                IsIndeterminate = false;
                ProgressText = $"{Progress:0}%";
                return;
            }

            // Without a fraction, the bar resets to zero and animates only while the status is
            // busy.
            Progress = 0;
            IsIndeterminate = status.IsBusy;
            ProgressText = string.Empty;
        }

        private static string GetDefaultUpdateMessage(UpdateStage stage)
        {
            // Extracting and Preparing share one message, and any unlisted stage gives empty
            // status text.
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
    }
}
