/*
 * A view model for one pair's card in the dashboard's initial sync panel. Each settable property
 * stores its value through Set, which raises PropertyChanged only when the value really changes,
 * so bound controls refresh once per change. UpdateFromProgress turns one progress report into the
 * badge, color, text and bar values.
 */
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;
using System.Windows.Media;
using Mirah.Core.Services;

namespace Mirah.App.Views
{
    /// <summary>
    /// One card of the dashboard's initial sync panel: a pair's progress and state.
    /// </summary>
    public class MirroringProgressItem : INotifyPropertyChanged
    {
        private string _statusText = string.Empty;
        private string _statusBadge = string.Empty;
        private Brush _statusBrush = Brushes.LightGreen;
        private int _progressPercent;
        /// <summary>
        /// A new card starts with an indeterminate bar and keeps it until a report arrives with a
        /// total file count above zero.
        /// </summary>
        private bool _isIndeterminate = true;
        private bool _isPaused;

        public event PropertyChangedEventHandler? PropertyChanged;

        public MirroringProgressItem(int pairId, string displayName)
        {
            PairId = pairId;
            DisplayName = displayName;
        }

        public int PairId { get; }

        public string DisplayName { get; }

        public string StatusText { get => _statusText; set => Set(ref _statusText, value); }

        public string StatusBadge { get => _statusBadge; set => Set(ref _statusBadge, value); }

        public Brush StatusBrush { get => _statusBrush; set => Set(ref _statusBrush, value); }

        public int ProgressPercent { get => _progressPercent; set => Set(ref _progressPercent, value); }

        public bool IsIndeterminate { get => _isIndeterminate; set => Set(ref _isIndeterminate, value); }

        public bool IsPaused { get => _isPaused; set => Set(ref _isPaused, value); }

        /// <summary>
        /// Shows a progress report: files and bytes done and the current file. The bar stays
        /// indeterminate while the total is unknown.
        /// </summary>
        public void UpdateFromProgress(InitialSyncProgress progress)
        {
            StatusBadge = "Syncing";
            StatusBrush = Brushes.LightGreen;
            // Only the last path segment of the current file is shown. For example, 12 files, 3500
            // bytes and a current file of C:\src\a\b.txt show "12 files, 3.4 KB · b.txt".
            StatusText = $"{progress.ProcessedFiles} files, {FormatBytes(progress.ProcessedBytes)} · {Path.GetFileName(progress.CurrentFile)}";
            IsIndeterminate = progress.TotalFiles <= 0;
            ProgressPercent = progress.ProgressPercent;
        }

        private static string FormatBytes(long bytes)
        {
            // The limits are 1024, 1024² and 1024³, and each value is shown with one decimal. For
            // example, 1536 bytes shows as "1.5 KB". Values of 1 GB or more stay in GB.
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1048576) return $"{bytes / 1024.0:F1} KB";
            if (bytes < 1073741824) return $"{bytes / 1048576.0:F1} MB";
            return $"{bytes / 1073741824.0:F1} GB";
        }

        private void Set<T>(ref T field, T value, [CallerMemberName] string? propertyName = null)
        {
            // The static Equals also handles nulls and boxed values such as ints and bools.
            if (Equals(field, value)) return;
            field = value;
            // CallerMemberName fills in the calling property's name, such as "StatusText", so each
            // setter needs no name of its own.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
