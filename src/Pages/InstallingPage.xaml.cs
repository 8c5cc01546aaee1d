/*
 * Drives the wizard's install page. StartInstall locks the main window's buttons, builds the
 * component list from the user's choices, extracts resources and then runs InstallerService,
 * merging both phases into one bar (extraction 0–20%, install 20–100%) whose status strings are
 * also parsed to show the current mod. When the service meets a component error it awaits
 * ShowSkipModPromptAsync, whose task the Skip or Stop button completes through the shared
 * _skipDecision field. Success shows a summary and a top-donor list fetched over GraphQL; failure
 * shows the error, writes it to a log with URLs masked and unlocks navigation.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using ZalvaVel.Models;
using ZalvaVel.Services;

namespace ZalvaVel.Pages
{
    public partial class InstallingPage : Page
    {
        /// <summary>
        /// Opened by the support button and also sent as the Origin and Referer of the leaderboard
        /// request.
        /// </summary>
        private const string DonatikPageUrl = "https://support-page.example";
        private const string DonatikGraphQlUrl = "https://api.donatik.ua/graphql";
        /// <summary>
        /// Sent as userId inside the GraphQL input, so the leaderboard is scoped to this account.
        /// </summary>
        private const string DonatikUserId = "YOUR_DONATIK_USER_ID";
        /// <summary>
        /// One static client shared by every page instance, built once with an 8-second timeout and
        /// a fixed User-Agent.
        /// </summary>
        private static readonly HttpClient DonatikClient = CreateDonatikClient();

        private readonly MainWindow _main;
        /// <summary>
        /// Its token goes to InstallAsync and is linked into the leaderboard request; the donor
        /// catch filter reads it to tell its own 6-second timeout apart from a page-wide cancel.
        /// </summary>
        private readonly System.Threading.CancellationTokenSource _cts = new();
        /// <summary>
        /// Pending skip prompt, set on the UI thread by ShowSkipModPromptAsync and completed then
        /// cleared by the Skip or Stop button; while null, clicks on those buttons do nothing.
        /// </summary>
        private TaskCompletionSource<bool>? _skipDecision;
        /// <summary>
        /// Empty until the first mod is shown, which lets RefreshLanguage keep the localized
        /// placeholder, and lets SetCurrentMod skip the pulse when the same name is reported again.
        /// </summary>
        private string _lastCurrentModName = "";

        public InstallingPage(MainWindow main)
        {
            _main = main;
            InitializeComponent();
            RefreshLanguage();
        }

        /// <summary>
        /// Re-sets every fixed label through LanguageService.T (Ukrainian text first, English
        /// second), so it can run again after a language switch.
        /// </summary>
        public void RefreshLanguage()
        {
            TitleText.Text = LanguageService.T("Встановлення WELNEVEX Pack", "Installing WELNEVEX Pack");
            StatusText.Text = LanguageService.T("Підготовка...", "Preparing...");
            SkipErrorTitleText.Text = LanguageService.T("Помилка моду", "Mod error");
            BtnSkipMod.Content = LanguageService.T("Пропустити мод", "Skip mod");
            BtnStopInstall.Content = LanguageService.T("Зупинити", "Stop");
            CurrentModLabel.Text = LanguageService.T("Зараз встановлюється", "Currently installing");
            // Once a real mod name is on the card it is kept, since it is not a translatable
            // string.
            if (string.IsNullOrWhiteSpace(_lastCurrentModName))
            {
                CurrentModName.Text = LanguageService.T("Підготовка WELNEVEX Pack", "Preparing WELNEVEX Pack");
            }
            DoneTitleText.Text = LanguageService.T("✓  WELNEVEX Pack успішно встановлено!", "✓  WELNEVEX Pack installed successfully!");
            DoneSubtitleText.Text = LanguageService.T("Можна закрити інсталятор і запустити World of Tanks.", "You can close the installer and start World of Tanks.");
            DoneReportTitleText.Text = LanguageService.T("Підсумок встановлення", "Installation summary");
            DonorsTitleText.Text = LanguageService.T("Топ донатерів · за весь час", "Top donors · all time");
            BtnSupport.Content = LanguageService.T("Підтримати WELNEVEX Pack", "Support WELNEVEX Pack");
            // The donor status line is only reset while the list is hidden, so a loaded
            // leaderboard stays as it is.
            if (DonorsList.Visibility != Visibility.Visible)
            {
                DonorsStatusText.Text = LanguageService.T("Завантажуємо рейтинг...", "Loading leaderboard...");
            }
        }

        /// <summary>
        /// async void, so an exception escaping the try would reach the dispatcher; extraction and
        /// install both run inside the try and fail into the catch.
        /// </summary>
        public async void StartInstall()
        {
            // Lock navigation
            _main.BtnBack.IsEnabled = false;
            _main.BtnNext.IsEnabled = false;
            _main.BtnCancel.IsEnabled = false;

            // Created on the UI thread, so Progress posts each report back to it even when the
            // report comes from Task.Run or the service's own threads.
            IProgress<(int percent, string status)> progress = new Progress<(int percent, string status)>(p =>
            {
                ProgressBar.Value = p.percent;
                StatusText.Text = p.status;
                PctText.Text = $"{p.percent}%";
                UpdateCurrentModFromStatus(p.status);
            });

            var selectedPmodFunctions = _main.PmodFunctions
                .Where(option => _main.SelectedPmodFunctionIds.Contains(option.Id))
                .ToList();
            var sel = BuildInstallSelection(selectedPmodFunctions);

            // Extract resources with progress 0-20%
            var extractProgress = new Progress<(int percent, string status)>(p =>
            {
                // Maps extraction 0–100 onto 0–20: a report of 50 becomes 50*20/100 = 10; the
                // clamp holds stray values inside that band.
                progress.Report((Math.Clamp(p.percent * 20 / 100, 0, 20), p.status));
            });

            // Install progress rescaled to 20-100%
            var installProgress = new Progress<(int percent, string status)>(p =>
            {
                // Maps install 0–100 onto 20–100: 50 becomes 20 + 40 = 60, and 100 becomes exactly
                // 100.
                progress.Report((20 + Math.Clamp(p.percent * 80 / 100, 0, 80), p.status));
            });

            try
            {
                // Runs on the thread pool so the window stays responsive; it must finish before
                // InstallerService reads the files under _main.ExtractedDir.
                await Task.Run(() => ResourceExtractor.ExtractForComponents(sel, extractProgress));
                // The ConfirmSkipModAsync hook lets the service pause on a failing component until
                // the user picks Skip or Stop.
                var svc = new InstallerService(_main.ExtractedDir, installProgress)
                {
                    ConfirmSkipModAsync = ShowSkipModPromptAsync
                };
                await svc.InstallAsync(
                    _main.SelectedClient!,
                    sel,
                    selectedPmodFunctions,
                    _main.CleanMods,
                    _main.CleanCache, _main.DeleteReplays,
                    _main.DeleteUpdates, _main.DeleteOldModVersions, _main.ResetSettings,
                    _main.RememberSelectedMods, _main.SelectedPresetName,
                    _cts.Token);
                ShowInstallReport(svc.LastInstallSummary);

                ProgressBar.Value = 100;
                PctText.Text = "100%";
                TitleText.Text = LanguageService.T("Готово", "Done");
                StatusText.Text = LanguageService.T("WELNEVEX Pack успішно встановлено.", "WELNEVEX Pack has been installed successfully.");
                SkipErrorBox.Visibility = Visibility.Collapsed;
                CurrentModCard.Visibility = Visibility.Collapsed;

                DoneBox.Visibility = Visibility.Visible;
                PlayCompletionAnimation();
                // Not awaited: the done screen appears at once and LoadTopDonorsAsync handles its
                // own failures.
                _ = LoadTopDonorsAsync();
                _main.BtnNext.Content = LanguageService.T("Закрити", "Close");
                _main.BtnNext.IsEnabled = true;
                _main.BtnCancel.IsEnabled = false;
            }
            catch (Exception e)
            {
                TitleText.Text = LanguageService.T("Помилка", "Error");
                // A ComponentInstallException carries the mod name and the underlying message; any
                // other exception shows only its Message.
                var message = e is InstallerService.ComponentInstallException componentError
                    ? LanguageService.T(
                        $"Помилка в моді «{componentError.ComponentName}»: {componentError.OriginalErrorMessage}",
                        $"Error in mod “{componentError.ComponentName}”: {componentError.OriginalErrorMessage}")
                    : LanguageService.T($"Помилка: {e.Message}", $"Error: {e.Message}");
                StatusText.Text = message;
                if (e is InstallerService.ComponentInstallException failedComponent)
                {
                    SetCurrentMod(failedComponent.ComponentName, isError: true);
                }
                // Hides a skip prompt that might still be open when the install ends in an error.
                SkipErrorBox.Visibility = Visibility.Collapsed;
                WriteInstallErrorLog(e);
                // A failed install frees the navigation again: Back to try once more, Next (Close)
                // and Cancel to leave.
                _main.BtnBack.IsEnabled = true;
                _main.BtnNext.IsEnabled = true;
                _main.BtnCancel.IsEnabled = true;
                MessageBox.Show(
                    message,
                    LanguageService.T("Помилка", "Error"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Pulls the mod name from a status line. For example "Downloading mod: Foo · 3/10" gives
        /// "Foo": the text after the marker is cut at '·' and trailing dots or ellipses are
        /// trimmed.
        /// </summary>
        private void UpdateCurrentModFromStatus(string status)
        {
            string[] markers =
            {
                "Завантаження моду:", "Downloading mod:",
                "Копіювання моду:", "Copying mod:",
                "Встановлення моду:", "Installing mod:",
                "Мод:", "Mod:"
            };

            foreach (var marker in markers)
            {
                // Case-insensitive, so lowercase or capitalized forms of a marker match alike.
                var index = status.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
                if (index < 0) continue;

                var name = status[(index + marker.Length)..].Trim();
                var detailSeparator = name.IndexOf('·');
                if (detailSeparator >= 0)
                {
                    name = name[..detailSeparator].Trim();
                }
                name = name.TrimEnd('.', '…').Trim();
                if (!string.IsNullOrWhiteSpace(name))
                {
                    SetCurrentMod(name, isError: false);
                }
                // Stops at the first marker found even when the name came out empty; a status with
                // no marker leaves the card unchanged.
                return;
            }
        }

        /// <summary>
        /// Shows the card with the name, a one-letter glyph and red border and badge colors on
        /// error or the normal ones otherwise, then pulses the badge when the name is new.
        /// </summary>
        private void SetCurrentMod(string name, bool isError)
        {
            CurrentModCard.Visibility = Visibility.Visible;
            CurrentModName.Text = name;
            // The glyph is the first letter or digit: "3D skins" gives "3", and a name with none
            // of these falls back to "I".
            var firstChar = name.FirstOrDefault(char.IsLetterOrDigit);
            CurrentModGlyph.Text = firstChar == default ? "I" : char.ToUpperInvariant(firstChar).ToString();
            CurrentModCard.BorderBrush = new SolidColorBrush(isError
                ? Color.FromRgb(151, 41, 35)
                : Color.FromRgb(36, 48, 61));
            CurrentModBadge.Background = new SolidColorBrush(isError
                ? Color.FromRgb(74, 20, 19)
                : Color.FromRgb(42, 22, 11));
            CurrentModBadge.BorderBrush = new SolidColorBrush(isError
                ? Color.FromRgb(151, 41, 35)
                : Color.FromRgb(106, 53, 21));
            CurrentModGlyph.Foreground = new SolidColorBrush(isError
                ? Color.FromRgb(255, 117, 110)
                : Color.FromRgb(255, 107, 26));

            // A repeated normal name only refreshes colors; an error always passes on to replay
            // the pulse.
            if (!isError && string.Equals(_lastCurrentModName, name, StringComparison.Ordinal))
            {
                return;
            }

            _lastCurrentModName = name;
            // The pulse needs a ScaleTransform set on the badge in XAML; without one the badge
            // simply does not animate.
            if (CurrentModBadge.RenderTransform is ScaleTransform scale)
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(240));
                var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.28 };
                // AutoReverse takes the scale 1 → 1.12 → 1, about 480 ms in all, with a slight
                // overshoot from the BackEase.
                scale.BeginAnimation(
                    ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1, 1.12, duration) { AutoReverse = true, EasingFunction = ease });
                scale.BeginAnimation(
                    ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1, 1.12, duration) { AutoReverse = true, EasingFunction = ease });
            }
        }

        /// <summary>
        /// Turns the header badge green and pulses it to 1.18 and back, then fades DoneBox in from
        /// opacity 0 while it scales from 0.92 to 1.
        /// </summary>
        private void PlayCompletionAnimation()
        {
            InstallBadge.Background = new SolidColorBrush(Color.FromRgb(22, 163, 74));
            if (InstallBadge.RenderTransform is ScaleTransform badgeScale)
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(360));
                var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.32 };
                badgeScale.BeginAnimation(
                    ScaleTransform.ScaleXProperty,
                    new DoubleAnimation(1, 1.18, duration) { AutoReverse = true, EasingFunction = ease });
                badgeScale.BeginAnimation(
                    ScaleTransform.ScaleYProperty,
                    new DoubleAnimation(1, 1.18, duration) { AutoReverse = true, EasingFunction = ease });
            }

            DoneBox.BeginAnimation(
                OpacityProperty,
                new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(260)));

            if (DoneBox.RenderTransform is ScaleTransform boxScale)
            {
                var duration = new Duration(TimeSpan.FromMilliseconds(320));
                var ease = new BackEase { EasingMode = EasingMode.EaseOut, Amplitude = 0.28 };
                boxScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.92, 1, duration) { EasingFunction = ease });
                boxScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.92, 1, duration) { EasingFunction = ease });
            }
        }

        /// <summary>
        /// With no summary it points to the log file; otherwise it lists the installed count, up to
        /// four updated and four skipped names, and the first five installed mods as bullets.
        /// </summary>
        private void ShowInstallReport(InstallerService.InstallSummary? summary)
        {
            if (summary == null)
            {
                DoneReportText.Text = LanguageService.T(
                    "Деталі встановлення збережено в WELNEVEX.log.",
                    "Installation details were saved to WELNEVEX.log.");
                return;
            }

            var lines = new List<string>
            {
                LanguageService.T(
                    $"Встановлено: {summary.InstalledModNames.Count}",
                    $"Installed: {summary.InstalledModNames.Count}")
            };

            if (summary.UpdatedModNames.Count > 0)
            {
                lines.Add(LanguageService.T(
                    $"Оновлено: {string.Join(", ", summary.UpdatedModNames.Take(4))}",
                    $"Updated: {string.Join(", ", summary.UpdatedModNames.Take(4))}"));
            }

            if (summary.SkippedModNames.Count > 0)
            {
                lines.Add(LanguageService.T(
                    $"Пропущено: {string.Join(", ", summary.SkippedModNames.Take(4))}",
                    $"Skipped: {string.Join(", ", summary.SkippedModNames.Take(4))}"));
            }

            var shownMods = summary.InstalledModNames.Take(5).ToList();
            if (shownMods.Count > 0)
            {
                // Joining with "\n• " after a leading "• " puts one bullet on each line.
                lines.Add("• " + string.Join("\n• ", shownMods));
            }

            // For 8 installed mods five bullets are shown and this adds "… and 3 more".
            if (summary.InstalledModNames.Count > shownMods.Count)
            {
                lines.Add(LanguageService.T(
                    $"… та ще {summary.InstalledModNames.Count - shownMods.Count}",
                    $"… and {summary.InstalledModNames.Count - shownMods.Count} more"));
            }

            DoneReportText.Text = string.Join("\n", lines);
        }

        /// <summary>
        /// Resets the donor area to its loading state, posts a GraphQL query for at most five names
        /// over all time, and either lists them, shows the empty text or shows the unavailable
        /// text.
        /// </summary>
        private async Task LoadTopDonorsAsync()
        {
            DonorsList.Children.Clear();
            DonorsList.Visibility = Visibility.Collapsed;
            DonorsStatusText.Visibility = Visibility.Visible;
            DonorsStatusText.Text = LanguageService.T("Завантажуємо рейтинг...", "Loading leaderboard...");

            try
            {
                const string query =
                    "query TopDonationsByName($input: DonationsByWidgetInput!) {\n" +
                    "  topDonationsByName(input: $input) {\n" +
                    "    name\n" +
                    "  }\n" +
                    "}";
                const string operationName = "TopDonationsByName";

                var payload = new
                {
                    query,
                    variables = new
                    {
                        input = new
                        {
                            userId = DonatikUserId,
                            limit = 5,
                            period = "ALL_TIME"
                        }
                    },
                    operationName
                };

                using var request = new HttpRequestMessage(HttpMethod.Post, DonatikGraphQlUrl)
                {
                    Content = new StringContent(
                        JsonSerializer.Serialize(payload),
                        Encoding.UTF8,
                        "application/json")
                };
                // TryAddWithoutValidation adds these headers without the typed header parser
                // checking their format.
                request.Headers.TryAddWithoutValidation("x-apollo-operation-name", operationName);
                request.Headers.TryAddWithoutValidation("Origin", DonatikPageUrl);
                request.Headers.Referrer = new Uri($"{DonatikPageUrl}/");

                // Linked to _cts, so the request stops at 6 seconds or when the page token is
                // cancelled, whichever comes first; the client's own 8-second Timeout still
                // applies too.
                using var timeout = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                timeout.CancelAfter(TimeSpan.FromSeconds(6));
                using var response = await DonatikClient.SendAsync(request, timeout.Token);
                // A non-success status throws here and ends in the catch below, which shows the
                // unavailable text.
                response.EnsureSuccessStatusCode();

                var json = await response.Content.ReadAsStringAsync(timeout.Token);
                var names = ParseTopDonors(json);
                if (names.Count == 0)
                {
                    DonorsStatusText.Text = LanguageService.T(
                        "Поки що список порожній — стань першим!",
                        "The list is empty — be the first!");
                    return;
                }

                foreach (var donor in names)
                {
                    DonorsList.Children.Add(CreateDonorName(donor));
                }

                DonorsStatusText.Visibility = Visibility.Collapsed;
                DonorsList.Visibility = Visibility.Visible;
            }
            catch (OperationCanceledException) when (!_cts.IsCancellationRequested)
            {
                DonorsStatusText.Text = LanguageService.T(
                    "Рейтинг тимчасово недоступний.",
                    "Leaderboard is temporarily unavailable.");
            }
            catch
            {
                DonorsStatusText.Text = LanguageService.T(
                    "Рейтинг тимчасово недоступний.",
                    "Leaderboard is temporarily unavailable.");
            }
        }

        /// <summary>
        /// Expects data.topDonationsByName to be an array of objects with a name; a response with
        /// data missing, without that field or with something other than an array yields an empty
        /// list, which the caller shows as "be the first".
        /// </summary>
        private static List<DonorEntry> ParseTopDonors(string json)
        {
            // Parse throws on malformed JSON; the exception goes to the caller's catch.
            using var document = JsonDocument.Parse(json);
            if (!document.RootElement.TryGetProperty("data", out var data) ||
                !data.TryGetProperty("topDonationsByName", out var donors) ||
                donors.ValueKind != JsonValueKind.Array)
            {
                return new List<DonorEntry>();
            }

            var result = new List<DonorEntry>(5);
            // Only the first five items are read and blank names are skipped, so fewer than five
            // can come back.
            foreach (var item in donors.EnumerateArray().Take(5))
            {
                // GetString throws when name is a number or an object, and that also goes to the
                // caller's catch.
                string? name = item.TryGetProperty("name", out var value) ? value.GetString()?.Trim() : null;
                if (string.IsNullOrWhiteSpace(name))
                {
                    continue;
                }

                // Each run of line breaks or tabs becomes one space, so a name stays on a single
                // line.
                name = Regex.Replace(name, @"[\r\n\t]+", " ").Trim();
                // A 41-character name becomes its first 37 characters plus "...", exactly 40.
                if (name.Length > 40)
                {
                    name = name[..37] + "...";
                }

                result.Add(new DonorEntry(name));
            }

            return result;
        }

        /// <summary>
        /// FindResource throws if the application has no TextPrimary resource.
        /// </summary>
        private static TextBlock CreateDonorName(DonorEntry donor) =>
            new()
            {
                Text = donor.Name,
                FontSize = 12,
                FontWeight = FontWeights.SemiBold,
                Foreground = (Brush)Application.Current.FindResource("TextPrimary"),
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
                Margin = new Thickness(0, 2, 0, 2)
            };

        private static HttpClient CreateDonatikClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("WELNEVEX-Pack-Installer/7.3");
            return client;
        }

        /// <summary>
        /// UseShellExecute hands the URL to the shell, which opens it in the default browser;
        /// without it the call would try to run the URL as a program.
        /// </summary>
        private void BtnSupport_Click(object sender, RoutedEventArgs e)
        {
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(DonatikPageUrl)
            {
                UseShellExecute = true
            });
        }

        /// <summary>
        /// The service may call this from a worker thread, so every UI change and the write to
        /// _skipDecision go through Dispatcher.Invoke. The returned task completes true when the
        /// user chooses Skip and false when they choose Stop.
        /// </summary>
        private Task<bool> ShowSkipModPromptAsync(InstallerService.InstallErrorContext context)
        {
            var tcs = new TaskCompletionSource<bool>();
            Dispatcher.Invoke(() =>
            {
                _skipDecision = tcs;
                TitleText.Text = LanguageService.T("Помилка моду", "Mod error");
                StatusText.Text = LanguageService.T(
                    "Можна пропустити цей мод і продовжити встановлення.",
                    "You can skip this mod and continue installation.");
                SkipErrorModName.Text = context.ComponentName;
                // Details read "step · file" on the first line and the error on the second; the
                // file part is left out when blank.
                SkipErrorDetails.Text = context.Step
                    + (string.IsNullOrWhiteSpace(context.FileName) ? "" : " · " + context.FileName)
                    + "\n" + context.ErrorMessage;
                SkipErrorBox.Visibility = Visibility.Visible;
                BtnSkipMod.IsEnabled = true;
                BtnStopInstall.IsEnabled = true;
            });
            return tcs.Task;
        }

        /// <summary>
        /// TrySetResult does not throw if the task is already complete, and clearing the field
        /// makes a second click do nothing.
        /// </summary>
        private void BtnSkipMod_Click(object sender, RoutedEventArgs e)
        {
            SkipErrorBox.Visibility = Visibility.Collapsed;
            BtnSkipMod.IsEnabled = false;
            BtnStopInstall.IsEnabled = false;
            _skipDecision?.TrySetResult(true);
            _skipDecision = null;
        }

        /// <summary>
        /// Same as Skip, but completes the prompt with false so the service gets the Stop answer.
        /// </summary>
        private void BtnStopInstall_Click(object sender, RoutedEventArgs e)
        {
            SkipErrorBox.Visibility = Visibility.Collapsed;
            BtnSkipMod.IsEnabled = false;
            BtnStopInstall.IsEnabled = false;
            _skipDecision?.TrySetResult(false);
            _skipDecision = null;
        }

        /// <summary>
        /// Overwrites install_error.log in the selected client's memory folder with the full
        /// exception text (type, message, stack and inner exceptions) after masking URLs; with no
        /// selected client nothing is written.
        /// </summary>
        private void WriteInstallErrorLog(Exception ex)
        {
            try
            {
                var client = _main.SelectedClient;
                if (client == null)
                {
                    return;
                }

                var folder = InstallerMemoryService.GetMemoryFolder(client);
                System.IO.Directory.CreateDirectory(folder);

                var path = System.IO.Path.Combine(folder, "install_error.log");
                System.IO.File.WriteAllText(path, HideUrls(ex.ToString()));
            }
            catch
            {
                // Лог не має блокувати повідомлення про помилку.
            }
        }

        /// <summary>
        /// Each http or https run up to the next whitespace, trailing punctuation included, becomes
        /// "[hidden-url]", case-insensitively.
        /// </summary>
        private static string HideUrls(string text)
        {
            return Regex.Replace(
                text,
                @"https?://\S+",
                "[hidden-url]",
                RegexOptions.IgnoreCase);
        }

        /// <summary>
        /// Keeps the selected leaf components that are enabled and visible, adds the MAIN root,
        /// adds MAIN\PMOD when it is needed, drops components that clash with chosen tweaker
        /// functions, then appends the tweaker components. The result holds no two ids that differ
        /// only in case.
        /// </summary>
        private List<ModComponent> BuildInstallSelection(IReadOnlyCollection<PmodFunctionOption> selectedPmodFunctions)
        {
            var all = FlattenAll(_main.Components).ToList();
            var selected = all
                .Where(c => !c.HasChildren && c.IsEnabled && !c.IsHidden && _main.SelectedComponentIds.Contains(c.Id))
                .ToList();

            AddOnce(selected, all.FirstOrDefault(c => c.Id.Equals("MAIN", StringComparison.OrdinalIgnoreCase)));
            // MAIN\PMOD is added when any chosen component sits under it, or when any chosen
            // function id does not start with MAIN\.
            if (selected.Any(c => c.Id.StartsWith("MAIN\\PMOD\\", StringComparison.OrdinalIgnoreCase)) ||
                selectedPmodFunctions.Any(option =>
                    !option.Id.StartsWith("MAIN\\", StringComparison.OrdinalIgnoreCase)))
            {
                AddOnce(selected, all.FirstOrDefault(c => c.Id.Equals("MAIN\\PMOD", StringComparison.OrdinalIgnoreCase)));
            }

            if (selectedPmodFunctions.Any(option => option.IsSelected &&
                (option.Id.Equals("MAIN\\gfx\\tweaker\\skyFog", StringComparison.OrdinalIgnoreCase) ||
                 option.Id.Equals("MAIN\\gfx\\tweaker\\clouds", StringComparison.OrdinalIgnoreCase))))
            {
                // The skyFog and clouds tweaks exclude every sky dome component; this runs before
                // the tweaker components are added, so they are not affected.
                selected.RemoveAll(c => c.Id.StartsWith("MAIN\\gfx\\skyDome\\", StringComparison.OrdinalIgnoreCase));
            }

            if (selectedPmodFunctions.Any(option => option.IsSelected &&
                option.Id.Equals("MAIN\\gfx\\tweaker\\exhaustSmoke", StringComparison.OrdinalIgnoreCase)))
            {
                // The exhaustSmoke tweak excludes the pinkExhaust component.
                selected.RemoveAll(c => c.Id.Equals("MAIN\\gfx\\pinkExhaust", StringComparison.OrdinalIgnoreCase));
            }

            foreach (var component in CreateSelectedTweakerComponents(selectedPmodFunctions))
            {
                AddOnce(selected, component);
            }

            return selected;
        }

        /// <summary>
        /// Ignores null and any id already present, compared case-insensitively; each call scans
        /// the whole list.
        /// </summary>
        private static void AddOnce(ICollection<ModComponent> components, ModComponent? component)
        {
            if (component == null || components.Any(existing =>
                    existing.Id.Equals(component.Id, StringComparison.OrdinalIgnoreCase)))
            {
                return;
            }

            components.Add(component);
        }

        /// <summary>
        /// Depth-first, each parent before its children, recursing into Children at every level.
        /// </summary>
        private static IEnumerable<ModComponent> FlattenAll(IEnumerable<ModComponent> list)
        {
            foreach (var component in list)
            {
                yield return component;
                foreach (var child in FlattenAll(component.Children))
                    yield return child;
            }
        }

        /// <summary>
        /// Only these nine tweaker ids, matched exactly and with case, become components, each
        /// holding only the option's Id and DisplayName; disabled options and all other ids are
        /// skipped.
        /// </summary>
        private static IEnumerable<ModComponent> CreateSelectedTweakerComponents(
            IEnumerable<PmodFunctionOption> selectedOptions)
        {
            foreach (var option in selectedOptions)
            {
                if (!option.IsEnabled)
                {
                    continue;
                }

                switch (option.Id)
                {
                    case "MAIN\\gfx\\tweaker\\exhaustSmoke":
                    case "MAIN\\gfx\\tweaker\\deadTankSmoke":
                    case "MAIN\\gfx\\tweaker\\shellExplosion":
                    case "MAIN\\gfx\\tweaker\\armorHit":
                    case "MAIN\\gfx\\tweaker\\tankDestruction":
                    case "MAIN\\gfx\\tweaker\\reducedGraphics":
                    case "MAIN\\gfx\\tweaker\\objectHit":
                    case "MAIN\\gfx\\tweaker\\clouds":
                    case "MAIN\\gfx\\tweaker\\skyFog":
                    {
                        yield return new ModComponent
                        {
                            Id = option.Id,
                            Name = option.DisplayName
                        };
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Holds one donor's display name, already cleaned and cut to at most 40 characters by
        /// ParseTopDonors.
        /// </summary>
        private sealed record DonorEntry(string Name);
    }
}
