/*
 * Shows every mirror pair as a card built in code, a form for adding a pair, and a panel of live
 * progress cards for pairs being started. Status, progress and lifecycle events from
 * App.PairManager are subscribed on Loaded and dropped on Unloaded. Progress and lifecycle
 * handlers change the shared progress dictionary and list under a lock on the dictionary, then
 * queue panel updates on the Dispatcher. Any status change rebuilds all pair cards. Start buttons
 * run on background tasks and return to the UI thread to re-enable controls, and finished progress
 * cards are dropped after a delay.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using Microsoft.Win32;
using Mirah.Core.Models;
using Mirah.Core.Services;
using Mirah.Core.Diagnostics;
using Serilog;

namespace Mirah.App.Views
{
    public partial class DashboardPage : Page
    {
        /// <summary>
        /// Folders picked in the new-pair form. Each is null until browsed and is set back to null
        /// by ResetNewPairForm; the Start actions show only when both are non-empty.
        /// </summary>
        private string? _newSourcePath;
        private string? _newDestPath;
        /// <summary>
        /// Git choice for a pair that does not exist yet. NewStartButton_Click copies it onto the
        /// pair after AddPair returns it.
        /// </summary>
        private bool _newGitAutoSync = false;
        /// <summary>
        /// Loaded can fire more than once for a page, so this flag keeps each handler from being
        /// attached twice. A double attach would process every event twice.
        /// </summary>
        private bool _eventSubscribed = false;
        /// <summary>
        /// Maps a pair Id to its progress card. This dictionary is also the lock for both progress
        /// collections, and the constructor hands it to WPF collection synchronization.
        /// </summary>
        private readonly Dictionary<int, MirroringProgressItem> _progressByPair = new();
        /// <summary>
        /// Bound to MirroringProgressList. Cards stay in the order they were added, and
        /// CancelCurrentButton_Click acts on the first one.
        /// </summary>
        private readonly ObservableCollection<MirroringProgressItem> _progressItems = new();
        /// <summary>
        /// How long a Completed, Failed or Canceled card stays visible before RemoveAfterDelayAsync
        /// drops it.
        /// </summary>
        private readonly TimeSpan _completedDisplayDuration = TimeSpan.FromSeconds(6);

        public DashboardPage()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // The list is bound before any event can arrive, so the first card added shows at
            // once.
            MirroringProgressList.ItemsSource = _progressItems;
            // Passing _progressByPair as the lock makes WPF take the same lock the handlers hold
            // while they add to _progressItems. This lets Add run off the UI thread without a
            // cross-thread exception from the bound view.
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(_progressItems, _progressByPair);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Cards and totals are rebuilt on every load, because the pairs may have changed while
            // the page was away.
            RefreshPairsList();
            UpdateStats();

            // Subscribe to events only once
            if (App.PairManager != null && !_eventSubscribed)
            {
                // All three handlers are attached together under one flag, and OnUnloaded detaches
                // them together.
                App.PairManager.PairStatusChanged += OnPairStatusChanged;
                App.PairManager.MirroringProgress += OnMirroringProgress;
                App.PairManager.MirroringLifecycle += OnMirroringLifecycle;
                _eventSubscribed = true;
            }
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Only unsubscribe if we were the ones who subscribed
            if (App.PairManager != null && _eventSubscribed)
            {
                // Detaching here stops the page from receiving events while it is not shown.
                // Without it, App.PairManager would keep the page alive through the handlers.
                App.PairManager.PairStatusChanged -= OnPairStatusChanged;
                App.PairManager.MirroringProgress -= OnMirroringProgress;
                App.PairManager.MirroringLifecycle -= OnMirroringLifecycle;
                _eventSubscribed = false;
            }
        }

        private void OnPairStatusChanged(object? sender, MirrorPair pair)
        {
            // RefreshPairsList touches UI elements, so it is queued on the Dispatcher. It rebuilds
            // every card, not just the one for the changed pair.
            Dispatcher.BeginInvoke(RefreshPairsList);
        }

        /// <summary>
        /// Keeps one progress card per pair Id and feeds each report into that card.
        /// </summary>
        private void OnMirroringProgress(object? sender, MirroringProgressEventArgs e)
        {
            lock (_progressByPair)
            {
                // A progress report for a pair with no card creates one, so the card appears even
                // if no starting event came first.
                if (!_progressByPair.TryGetValue(e.Pair.Id, out var item))
                {
                    item = new MirroringProgressItem(e.Pair.Id, e.Pair.DisplayName);
                    _progressByPair[e.Pair.Id] = item;
                    _progressItems.Add(item);
                }

                // The update happens inside the lock, so RemoveAfterDelayAsync cannot remove the
                // card halfway through it.
                item.UpdateFromProgress(e.Progress);
            }

            // Only panel visibility needs the UI thread here; the item changes above run on the
            // caller's thread.
            Dispatcher.BeginInvoke(() =>
            {
                UpdateProgressPanel();
            });
        }

        /// <summary>
        /// Checks branches in order: IsStarting, then IsCompleted, then State "Paused", then
        /// "Resumed". Only the first match applies, and completion, pause or resume for a pair with
        /// no card is ignored.
        /// </summary>
        private void OnMirroringLifecycle(object? sender, MirroringLifecycleEventArgs e)
        {
            lock (_progressByPair)
            {
                if (e.IsStarting)
                {
                    // Show progress panel when starting
                    if (!_progressByPair.TryGetValue(e.Pair.Id, out var item))
                    {
                        item = new MirroringProgressItem(e.Pair.Id, e.Pair.DisplayName);
                        _progressByPair[e.Pair.Id] = item;
                        _progressItems.Add(item);
                    }
                    // A pair started again reuses its old card. The "Starting" badge also makes a
                    // pending RemoveAfterDelayAsync skip it.
                    item.StatusText = "Starting...";
                    item.StatusBadge = "Starting";
                    item.StatusBrush = Brushes.LightGreen;
                    item.IsIndeterminate = true;
                }
                else if (e.IsCompleted)
                {
                    // Mark as completed and remove after delay
                    if (_progressByPair.TryGetValue(e.Pair.Id, out var item))
                    {
                        // Cancel is checked before the error text, so a canceled run that also
                        // reports an error still shows Canceled.
                        if (e.Canceled)
                        {
                            item.StatusBadge = "Canceled";
                            item.StatusBrush = Brushes.Orange;
                            item.StatusText = "Canceled by user";
                        }
                        else if (!string.IsNullOrWhiteSpace(e.Error))
                        {
                            item.StatusBadge = "Failed";
                            item.StatusBrush = Brushes.IndianRed;
                            item.StatusText = e.Error;
                        }
                        else
                        {
                            item.StatusBadge = "Completed";
                            item.StatusBrush = Brushes.LightGreen;
                            item.StatusText = "Initial sync completed";
                        }

                        // All three outcomes fill the bar to 100, a failed run included, so a
                        // finished card never shows a spinning bar.
                        item.IsIndeterminate = false;
                        item.ProgressPercent = 100;
                        // The removal runs unawaited while the lock is still held. Its first await
                        // is the delay, so the lock is released long before it needs the lock
                        // again.
                        _ = RemoveAfterDelayAsync(item);
                    }
                }
                else if (e.State == "Paused")
                {
                    // Update UI to show paused state
                    if (_progressByPair.TryGetValue(e.Pair.Id, out var item))
                    {
                        // IsPaused is what PauseResumePairButton_Click reads to choose between
                        // pause and resume.
                        item.IsPaused = true;
                        item.StatusBadge = "Paused";
                        item.StatusBrush = Brushes.Orange;
                        item.StatusText = "Paused by user";
                        item.IsIndeterminate = true;
                    }
                }
                else if (e.State == "Resumed")
                {
                    // Update UI to show resumed state
                    if (_progressByPair.TryGetValue(e.Pair.Id, out var item))
                    {
                        // Resuming changes only the flag, badge and colour. StatusText and
                        // IsIndeterminate keep the values the pause set.
                        item.IsPaused = false;
                        item.StatusBadge = "Syncing";
                        item.StatusBrush = Brushes.LightGreen;
                    }
                }
            }

            Dispatcher.BeginInvoke(() =>
            {
                UpdateProgressPanel();
            });
        }

        private async Task RemoveAfterDelayAsync(MirroringProgressItem item)
        {
            // The delay runs without holding the lock. The removal itself is queued on the UI
            // thread, where collection changes and UpdateProgressPanel can run together.
            await Task.Delay(_completedDisplayDuration);

            await Dispatcher.BeginInvoke(() =>
            {
                lock (_progressByPair)
                {
                    // This skips the item if it is no longer in the list, so a repeated completion
                    // for the same card does not try to remove it twice, and if its pair started
                    // again meanwhile, so the card of the new run stays.
                    if (_progressItems.Contains(item) && item.StatusBadge is "Completed" or "Failed" or "Canceled")
                    {
                        // The card is removed from both the list and the dictionary, so a later
                        // event for this pair creates a fresh card.
                        _progressItems.Remove(item);
                        _progressByPair.Remove(item.PairId);
                        // Run inside the dispatched call, so the panel collapses once the last
                        // card is gone.
                        UpdateProgressPanel();
                    }
                }
            });
        }

        private void UpdateProgressPanel()
        {
            // Hide panel if no progress items
            if (_progressItems.Count == 0)
            {
                MirroringProgressPanel.Visibility = Visibility.Collapsed;
                return;
            }

            MirroringProgressPanel.Visibility = Visibility.Visible;
            // The count is at least one at this point, so Cancel All is enabled whenever the panel
            // is visible.
            CancelAllButton.IsEnabled = _progressItems.Count > 0;
        }

        private void RefreshPairsList()
        {
            // Remove all pair cards except the AddNewCard
            foreach (var child in PairsContainer.Children.Cast<UIElement>().Where(c => c != AddNewCard).ToList())
            {
                // The ToList above takes a snapshot of the children. Removing from Children while
                // enumerating it directly would throw.
                PairsContainer.Children.Remove(child);
            }

            // With no pair manager, this empty list gives the "Configure" summary and a running
            // count of 0.
            var pairs = App.PairManager?.Pairs ?? new List<MirrorPair>();

            // Update blocked status for all pairs
            foreach (var pair in pairs)
            {
                // BlockedByName is set on every pair, to the blocking pair's name or null, before
                // any card is built, because CreatePairCard reads it for the badge tooltip and the
                // Start button.
                var blockingPair = App.PairManager?.GetBlockingPair(pair.Id);
                pair.BlockedByName = blockingPair?.DisplayName;
            }

            // Add pair cards
            foreach (var pair in pairs)
            {
                var card = CreatePairCard(pair);
                // Inserting at Count - 1 places each card just before the last child, so
                // AddNewCard stays last and the pairs keep their list order.
                PairsContainer.Children.Insert(PairsContainer.Children.Count - 1, card);
            }

            // Update status summary
            StatusSummary.Text = pairs.Count == 0
                ? "Configure your source and destination folders"
                : $"{pairs.Count} pair(s) configured";

            // Counted from IsRunning on the same list the cards were built from.
            ActivePairsText.Text = pairs.Count(p => p.IsRunning).ToString();
        }

        /// <summary>
        /// Builds one card with a three-column grid: status badge (Auto), name and paths (Star),
        /// and action buttons (Auto). Each button carries pair.Id in Tag, and its Click handler
        /// reads the Id back from there.
        /// </summary>
        private Border CreatePairCard(MirrorPair pair)
        {
            var card = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D2D2D")),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(20, 20, 20, 20),
                Margin = new Thickness(0, 0, 0, 12)
            };

            // Add hover effect
            card.MouseEnter += (s, e) =>
            {
                // Each hover swaps in a new brush, and MouseLeave restores the base colour.
                card.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#363636"));
            };
            card.MouseLeave += (s, e) =>
            {
                card.Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#2D2D2D"));
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // Status indicator
            var statusPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 16, 0)
            };

            // Determine status: Running, Blocked, or Stopped
            var statusColor = pair.IsRunning ? "#10B981" : (pair.IsBlocked ? "#F59E0B" : "#666666");
            // Running wins over Blocked, and Blocked over Stopped. The same order picks the
            // colour, text and tooltip, so they always agree.
            var statusText = pair.IsRunning ? "Running" : (pair.IsBlocked ? "Blocked" : "Stopped");
            var statusDescription = pair.IsRunning ? "This pair is actively syncing files" :
                                   (pair.IsBlocked ? "Blocked by: " + pair.BlockedByName :
                                   "Click Start to begin syncing");

            var statusBadgeBorder = new Border
            {
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString(statusColor + "33")),
                CornerRadius = new CornerRadius(4),
                Padding = new Thickness(8, 4, 8, 4),
                ToolTip = statusDescription
            };

            var statusBadge = new StackPanel { Orientation = Orientation.Horizontal };
            statusBadge.Children.Add(new System.Windows.Shapes.Ellipse
            {
                Width = 8,
                Height = 8,
                Fill = new SolidColorBrush((Color)ColorConverter.ConvertFromString(statusColor)),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center
            });
            statusBadge.Children.Add(new TextBlock
            {
                Text = statusText,
                FontSize = 11,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString(statusColor)),
                VerticalAlignment = VerticalAlignment.Center
            });
            statusBadgeBorder.Child = statusBadge;
            statusPanel.Children.Add(statusBadgeBorder);
            // Status panel goes in column 0, path info in column 1, and buttons in column 2.
            Grid.SetColumn(statusPanel, 0);
            grid.Children.Add(statusPanel);

            // Path info
            var infoPanel = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
            Grid.SetColumn(infoPanel, 1);

            var displayNameText = new TextBlock
            {
                Text = pair.DisplayName,
                FontSize = 15,
                FontWeight = FontWeights.SemiBold,
                Foreground = new SolidColorBrush(Colors.White),
                TextTrimming = TextTrimming.CharacterEllipsis,
                ToolTip = pair.DisplayName
            };
            infoPanel.Children.Add(displayNameText);

            // The tooltip holds both full paths, while the text shows shortened ones.
            var pathText = new TextBlock
            {
                Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A0A0A0")),
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 4, 0, 0),
                ToolTip = $"{pair.SourcePath} → {pair.DestinationPath}"
            };

            // Show truncated paths
            var shortSource = TruncatePath(pair.SourcePath, 35);
            // Each path is cut to at most 35 characters by TruncatePath, and TextTrimming then
            // clips whatever still does not fit the width.
            var shortDest = TruncatePath(pair.DestinationPath, 35);
            pathText.Inlines.Add(new Run(shortSource));
            pathText.Inlines.Add(new Run(" → ") { Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#666666")) });
            pathText.Inlines.Add(new Run(shortDest));
            infoPanel.Children.Add(pathText);

            // Git Auto-Push indicator
            if (pair.GitAutoSync)
            {
                // The Git badge is added only when GitAutoSync is on, under the paths.
                var gitIndicator = new Border
                {
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B5CF633")),
                    CornerRadius = new CornerRadius(3),
                    Padding = new Thickness(6, 2, 6, 2),
                    Margin = new Thickness(0, 6, 0, 0),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    ToolTip = "Git Auto-Push is enabled for this pair"
                };
                var gitIndicatorText = new TextBlock
                {
                    Text = "Git Auto-Push",
                    FontSize = 10,
                    Foreground = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#A78BFA"))
                };
                gitIndicator.Child = gitIndicatorText;
                infoPanel.Children.Add(gitIndicator);
            }

            grid.Children.Add(infoPanel);

            // Action buttons
            var actionsPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                VerticalAlignment = VerticalAlignment.Center
            };
            Grid.SetColumn(actionsPanel, 2);

            // A running pair gets Stop and any other pair gets Start, so exactly one of the two is
            // on each card.
            if (!pair.IsRunning)
            {
                // A blocked pair gets a disabled amber button labelled Blocked, with no Click
                // handler attached.
                var startBtn = new Button
                {
                    Tag = pair.Id,
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 6, 0),
                    IsEnabled = !pair.IsBlocked,
                    Background = pair.IsBlocked
                        ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#F59E0B"))
                        : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#10B981")),
                    ToolTip = pair.IsBlocked ? "Blocked by: " + pair.BlockedByName : "Start syncing this pair"
                };
                var startContent = new StackPanel { Orientation = Orientation.Horizontal };
                startContent.Children.Add(new TextBlock { Text = pair.IsBlocked ? "Blocked" : "Start", VerticalAlignment = VerticalAlignment.Center });
                startBtn.Content = startContent;
                if (!pair.IsBlocked)
                {
                    startBtn.Click += StartPairButton_Click;
                }
                actionsPanel.Children.Add(startBtn);
            }
            else
            {
                var stopBtn = new Button
                {
                    Tag = pair.Id,
                    Padding = new Thickness(10, 6, 10, 6),
                    Margin = new Thickness(0, 0, 6, 0),
                    Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5C5C5C")),
                    ToolTip = "Stop syncing this pair"
                };
                stopBtn.Content = new TextBlock { Text = "Stop", VerticalAlignment = VerticalAlignment.Center };
                stopBtn.Click += StopPairButton_Click;
                actionsPanel.Children.Add(stopBtn);
            }

            // Git Auto-Push toggle button
            var gitBtn = new Button
            {
                Tag = pair.Id,
                Padding = new Thickness(10, 6, 10, 6),
                Margin = new Thickness(0, 0, 6, 0),
                Background = pair.GitAutoSync
                    ? new SolidColorBrush((Color)ColorConverter.ConvertFromString("#8B5CF6"))
                    : new SolidColorBrush((Color)ColorConverter.ConvertFromString("#5C5C5C")),
                ToolTip = pair.GitAutoSync ? "Disable automatic git commit and push" : "Enable automatic git commit and push"
            };
            // Label and colour reflect the current setting. ToggleGitButton_Click flips it and
            // rebuilds the list, so the label updates.
            gitBtn.Content = new TextBlock { Text = pair.GitAutoSync ? "Git: ON" : "Git: OFF", VerticalAlignment = VerticalAlignment.Center };
            gitBtn.Click += ToggleGitButton_Click;
            actionsPanel.Children.Add(gitBtn);

            var removeBtn = new Button
            {
                Tag = pair.Id,
                Padding = new Thickness(10, 6, 10, 6),
                Background = new SolidColorBrush((Color)ColorConverter.ConvertFromString("#EF4444")),
                ToolTip = "Remove this mirror pair"
            };
            removeBtn.Content = new TextBlock { Text = "Remove", VerticalAlignment = VerticalAlignment.Center };
            // Removal asks for confirmation inside RemovePairButton_Click.
            removeBtn.Click += RemovePairButton_Click;
            actionsPanel.Children.Add(removeBtn);

            grid.Children.Add(actionsPanel);

            card.Child = grid;
            return card;
        }

        /// <summary>
        /// Null, empty or short paths come back unchanged, and any other result is at most
        /// maxLength characters long.
        /// </summary>
        private static string TruncatePath(string path, int maxLength)
        {
            if (string.IsNullOrEmpty(path) || path.Length <= maxLength)
                return path;

            // A path ending in a separator has an empty last segment, so only its directory part
            // is cut, to maxLength - 4 characters.
            var fileName = Path.GetFileName(path);
            // A last segment too long to share space keeps only its tail. For maxLength 35 and a
            // 40-character segment, the result is "..." plus its last 32 characters, 35 in all.
            if (fileName.Length >= maxLength - 3)
                return "..." + fileName.Substring(fileName.Length - (maxLength - 3));

            // Otherwise, for maxLength 35 and a last segment "Report" (6 characters), maxDirLength is
            // 35 - 6 - 4 = 25. The directory is cut to its first 25 characters, and 25 + 4 + 6 gives
            // 35 characters.
            var maxDirLength = maxLength - fileName.Length - 4; // 4 for "...\"
            // GetDirectoryName gives null for a root path, which is replaced by an empty directory
            // part.
            var dir = Path.GetDirectoryName(path) ?? "";
            if (dir.Length > maxDirLength)
                dir = dir.Substring(0, maxDirLength);
            // The separator added here is always a backslash, whatever the path used.
            return dir + "...\\" + fileName;
        }

        private void UpdateStats()
        {
            // Without a database, both totals keep whatever text they had.
            var db = App.Database;
            if (db == null) return;

            // Both totals count only the entries this one call returns, matched on the exact
            // strings "success" and "failed"; any other status counts in neither.
            var history = db.GetRecentHistory(1000, 0);
            TotalSyncedText.Text = history.Count(h => h.Status == "success").ToString();
            FailedCountText.Text = history.Count(h => h.Status == "failed").ToString();
        }

        // ==================== NEW PAIR CARD ====================

        private void BrowseNewSource_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Select Source Folder" };

            // Try to set initial directory from last valid pair
            var lastValidPair = App.PairManager?.Pairs.LastOrDefault();
            // The dialog starts in the parent folder of the last pair's source. Directory.Exists
            // returns false for null, so a path with no parent is skipped.
            if (lastValidPair != null && Directory.Exists(Path.GetDirectoryName(lastValidPair.SourcePath)))
            {
                dialog.InitialDirectory = Path.GetDirectoryName(lastValidPair.SourcePath);
            }

            // ShowDialog returns a nullable bool, and only true (a folder chosen) is taken; cancel
            // or close leaves the form as it was.
            if (dialog.ShowDialog() == true)
            {
                _newSourcePath = dialog.FolderName;
                NewSourcePath.Text = dialog.FolderName;
                UpdateNewPairActions();
            }
        }

        private void BrowseNewDest_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new OpenFolderDialog { Title = "Select Destination Folder" };

            // Try to set initial directory from last valid pair
            var lastValidPair = App.PairManager?.Pairs.LastOrDefault();
            // Unlike the source, the destination dialog opens in the last destination folder
            // itself, not its parent.
            if (lastValidPair != null && Directory.Exists(lastValidPair.DestinationPath))
            {
                dialog.InitialDirectory = lastValidPair.DestinationPath;
            }

            if (dialog.ShowDialog() == true)
            {
                _newDestPath = dialog.FolderName;
                NewDestPath.Text = dialog.FolderName;
                UpdateNewPairActions();
            }
        }

        private void UpdateNewPairActions()
        {
            // With only one folder picked, e.g. just the source, the hint stays visible and the
            // Start actions stay hidden.
            bool hasBothPaths = !string.IsNullOrEmpty(_newSourcePath) && !string.IsNullOrEmpty(_newDestPath);
            NewPairActions.Visibility = hasBothPaths ? Visibility.Visible : Visibility.Collapsed;
            NewPairHint.Visibility = hasBothPaths ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Fire-and-forget creation and start of the pair built from the form.
        /// </summary>
        private async void NewStartButton_Click(object sender, RoutedEventArgs e)
        {
            if (string.IsNullOrEmpty(_newSourcePath) || string.IsNullOrEmpty(_newDestPath))
                return;

            // The values are copied before ResetNewPairForm clears the fields, so the background
            // task uses the folders that were on screen.
            var sourcePath = _newSourcePath;
            var destPath = _newDestPath;
            var gitAutoSync = _newGitAutoSync;

            NewStartButton.IsEnabled = false;
            NewStartButton.Content = "Starting...";

            // Clear the form immediately so user can add next pair
            ResetNewPairForm();

            Log.Information("UI thread entered NewStartButton_Click");
            DiagnosticContext.CurrentStep = "ui:new-start-mirroring";

            // The task is not awaited, so the handler returns at once. Each failure inside is
            // logged and shown from within the task.
            _ = Task.Run(async () =>
            {
                Log.Information("Background task started for NewStartButton_Click");

                try
                {
                    // If AddPair returns null, no pair is started, but the list is still
                    // refreshed.
                    var pair = App.PairManager?.AddPair(sourcePath, destPath);
                    if (pair != null)
                    {
                        pair.GitAutoSync = gitAutoSync;
                        // The Git flag is saved before StartPairAsync, so the first sync already
                        // runs with it.
                        App.PairManager?.UpdatePair(pair);

                        // A missing manager gives a completed task, so the await does nothing.
                        await (App.PairManager?.StartPairAsync(pair.Id) ?? Task.CompletedTask);
                    }

                    await Dispatcher.BeginInvoke(RefreshPairsList);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error starting new pair");
                    await Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show($"Error starting pair: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
                finally
                {
                    // The finally re-enables the button after a success and after a failure alike,
                    // on the UI thread.
                    await Dispatcher.BeginInvoke(() =>
                    {
                        NewStartButton.IsEnabled = true;
                        NewStartButton.Content = "Start";
                    });
                }
            });
        }

        private void NewGitButton_Click(object sender, RoutedEventArgs e)
        {
            // Only the form's own flag changes here; it reaches a pair through
            // NewStartButton_Click.
            _newGitAutoSync = !_newGitAutoSync;
            NewGitButtonText.Text = _newGitAutoSync ? "Git: ON" : "Git: OFF";
            // FindResource throws if either style key cannot be found.
            NewGitButton.Style = _newGitAutoSync ? (Style)FindResource("SuccessButton") : (Style)FindResource("SecondaryButton");
        }

        private void NewClearButton_Click(object sender, RoutedEventArgs e)
        {
            ResetNewPairForm();
        }

        /// <summary>
        /// Brings the form back to its empty state and hides the Start actions through
        /// UpdateNewPairActions.
        /// </summary>
        private void ResetNewPairForm()
        {
            _newSourcePath = null;
            _newDestPath = null;
            _newGitAutoSync = false;
            NewSourcePath.Text = "Click Browse to select folder";
            NewDestPath.Text = "Click Browse to select folder";
            NewGitButtonText.Text = "Git: OFF";
            NewGitButton.Style = (Style)FindResource("SecondaryButton");
            UpdateNewPairActions();
        }

        private async void StartAllButton_Click(object sender, RoutedEventArgs e)
        {
            // Disabled until the background start finishes, so Start All cannot be run twice at
            // once.
            StartAllButton.IsEnabled = false;
            StartAllButton.Content = "Starting...";

            Log.Information("UI thread entered StartAllButton_Click");
            DiagnosticContext.CurrentStep = "ui:start-all-mirroring";

            _ = Task.Run(async () =>
            {
                Log.Information("Background task started for StartAllButton_Click");

                try
                {
                    await (App.PairManager?.StartAllAsync() ?? Task.CompletedTask);
                }
                catch (Exception ex)
                {
                    Log.Error(ex, "Error starting all pairs");
                    await Dispatcher.BeginInvoke(() =>
                    {
                        MessageBox.Show($"Error starting pairs: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    });
                }
                finally
                {
                    // The list is rebuilt in the finally, so cards show the result whether the
                    // starts succeeded or failed.
                    await Dispatcher.BeginInvoke(() =>
                    {
                        StartAllButton.IsEnabled = true;
                        StartAllButton.Content = "Start All";
                        RefreshPairsList();
                    });
                }
            });
        }

        private void StopAllButton_Click(object sender, RoutedEventArgs e)
        {
            // StopAll runs on the UI thread, and the list is rebuilt straight after it.
            App.PairManager?.StopAll();
            RefreshPairsList();
        }

        private async void StartPairButton_Click(object sender, RoutedEventArgs e)
        {
            // Tag holds the pair Id that CreatePairCard stored; any other sender or Tag is
            // ignored.
            if (sender is Button btn && btn.Tag is int pairId)
            {
                // Only the clicked button is disabled. The finally re-enables that same button
                // object, even if a rebuild has replaced its card meanwhile.
                btn.IsEnabled = false;
                Log.Information("UI thread entered StartPairButton_Click for pair {PairId}", pairId);
                DiagnosticContext.CurrentStep = $"ui:start-mirroring:{pairId}";

                _ = Task.Run(async () =>
                {
                    Log.Information("Background task started for StartPairButton_Click (pair {PairId})", pairId);

                    try
                    {
                        await (App.PairManager?.StartPairAsync(pairId) ?? Task.CompletedTask);
                    }
                    catch (Exception ex)
                    {
                        Log.Error(ex, "Error starting pair {PairId}", pairId);
                        await Dispatcher.BeginInvoke(() =>
                        {
                            MessageBox.Show($"Error starting pair: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                        });
                    }
                    finally
                    {
                        await Dispatcher.BeginInvoke(() =>
                        {
                            btn.IsEnabled = true;
                            RefreshPairsList();
                        });
                    }
                });
            }
        }

        private void StopPairButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int pairId)
            {
                // Stopping runs synchronously, so the rebuild right after it already sees the new
                // state.
                App.PairManager?.StopPair(pairId);
                RefreshPairsList();
            }
        }

        private void RemovePairButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int pairId)
            {
                // Only a Yes answer removes the pair; No or closing the box leaves everything as
                // it was.
                var result = MessageBox.Show("Are you sure you want to remove this mirror pair?",
                    "Confirm Remove", MessageBoxButton.YesNo, MessageBoxImage.Warning);

                if (result == MessageBoxResult.Yes)
                {
                    App.PairManager?.RemovePair(pairId);
                    RefreshPairsList();
                }
            }
        }

        private void ToggleGitButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int pairId)
            {
                // The pair object from Pairs is changed in place and then passed to UpdatePair.
                var pair = App.PairManager?.Pairs.FirstOrDefault(p => p.Id == pairId);
                if (pair != null)
                {
                    pair.GitAutoSync = !pair.GitAutoSync;
                    App.PairManager?.UpdatePair(pair);
                    RefreshPairsList();

                    // The explanation box shows only when the setting turns on, not when it turns
                    // off.
                    if (pair.GitAutoSync)
                    {
                        MessageBox.Show("Git Auto-Push enabled. Files synced to git repositories in the destination will be automatically committed and pushed.",
                            "Git Auto-Push", MessageBoxButton.OK, MessageBoxImage.Information);
                    }
                }
            }
        }

        private void CancelCurrentButton_Click(object sender, RoutedEventArgs e)
        {
            // Cancels the first card in the list, which is the earliest one still shown. That can
            // be a finished card still within its display time.
            if (_progressItems.Count > 0)
            {
                int pairId;
                lock (_progressByPair)
                {
                    // The first item is read under the lock, because handlers may add to the list
                    // at the same time.
                    pairId = _progressItems.First().PairId;
                }
                Log.Warning("Cancel current mirroring requested for pair {PairId}", pairId);
                App.PairManager?.CancelStart(pairId);
            }
        }

        private void CancelAllButton_Click(object sender, RoutedEventArgs e)
        {
            Log.Warning("Cancel all mirroring requested");
            // Covers every pending start, including pairs with no progress card.
            App.PairManager?.CancelAllStarts();
        }

        private void CancelPairButton_Click(object sender, RoutedEventArgs e)
        {
            // The Tag must hold the pair Id as an int; otherwise the click does nothing.
            if (sender is Button btn && btn.Tag is int pairId)
            {
                Log.Warning("Cancel mirroring requested for pair {PairId}", pairId);
                App.PairManager?.CancelStart(pairId);
            }
        }

        private void PauseResumePairButton_Click(object sender, RoutedEventArgs e)
        {
            if (sender is Button btn && btn.Tag is int pairId)
            {
                // Check if we're currently paused by looking at progress items
                MirroringProgressItem? item;
                // Only the lookup is locked; the choice below uses the card as it was found.
                lock (_progressByPair)
                {
                    _progressByPair.TryGetValue(pairId, out item);
                }
                // A pair with no progress card gets neither pause nor resume.
                if (item != null)
                {
                    // IsPaused changes only when a Paused or Resumed event arrives. Two quick
                    // clicks before that event therefore both send a pause.
                    if (item.IsPaused)
                    {
                        Log.Warning("Resume mirroring requested for pair {PairId}", pairId);
                        App.PairManager?.ResumeStart(pairId);
                    }
                    else
                    {
                        Log.Warning("Pause mirroring requested for pair {PairId}", pairId);
                        App.PairManager?.PauseStart(pairId);
                    }
                }
            }
        }
    }
}
