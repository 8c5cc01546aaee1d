/*
 * Builds a bilingual, read-only text summary of the installation choices held by the main window
 * and shows it in SummaryText. The summary is rebuilt at construction, on each Loaded event and
 * whenever RefreshLanguage is called, so it reflects the main window's current component tree,
 * client path, preset and cleanup flags. Counts, total size and category tallies come from a
 * flattened list of selected leaf components. The component listing instead walks the tree
 * recursively, so it can indent each entry by its depth.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Controls;
using ZalvaVel.Models;

namespace ZalvaVel.Pages
{
    public partial class ConfirmPage : Page
    {
        /// <summary>
        /// Source of every value the summary reads; nothing is cached, so each refresh sees the
        /// main window's latest state.
        /// </summary>
        private readonly MainWindow _main;

        public ConfirmPage(MainWindow main)
        {
            _main = main;
            InitializeComponent();
            RefreshLanguage();
            // Rebuilding on Loaded picks up selections made on other pages after this page was
            // constructed.
            Loaded += (_, __) => Refresh();
        }

        public void RefreshLanguage()
        {
            TitleText.Text = Services.LanguageService.T("Підтвердження", "Confirmation");
            SubtitleText.Text = Services.LanguageService.T("Перевірте параметри встановлення перед запуском.", "Check the installation settings before starting.");
            Refresh();
        }

        public void Refresh()
        {
            var sb = new System.Text.StringBuilder();
            var all = Flatten(_main.Components).ToList();
            // Only leaves are counted, so a selected group node does not add its size on top of
            // its children's sizes; hidden or disabled entries are excluded even when flagged
            // selected.
            var selected = all.Where(component => component.IsSelected && !component.HasChildren && !component.IsHidden && component.IsEnabled).ToList();
            // Example: three leaves under a category named Sights and one leaf with no category
            // ancestor give "Other 1 · Sights 3", sorted case-insensitively in the current
            // culture.
            var groups = selected.GroupBy(GetTopCategory).OrderBy(group => group.Key, System.StringComparer.CurrentCultureIgnoreCase).ToList();
            sb.AppendLine(Services.LanguageService.T("Підсумок вибору:", "Selection summary:"));
            sb.AppendLine($"    {Services.LanguageService.T("Модів", "Mods")}: {selected.Count}  •  {Services.LanguageService.T("Розмір", "Size")}: {FormatSize(selected.Sum(component => component.SizeBytes))}");
            if (groups.Count > 0)
            {
                sb.AppendLine($"    {Services.LanguageService.T("Категорії", "Categories")}: {string.Join(" · ", groups.Select(group => $"{group.Key} {group.Count()}"))}");
            }
            sb.AppendLine();
            sb.AppendLine(Services.LanguageService.T("Шлях встановлення:", "Installation path:"));
            // With no client selected, this line holds only the indentation.
            sb.AppendLine($"    {_main.SelectedClient?.Path}");
            sb.AppendLine();
            sb.AppendLine(Services.LanguageService.T("Тип встановлення:", "Installation type:"));
            sb.AppendLine($"    {Services.LanguageService.T("Пресет", "Preset")}: {_main.SelectedPresetName}");
            sb.AppendLine();
            sb.AppendLine(Services.LanguageService.T("Дії перед встановленням:", "Actions before installation:"));
            sb.AppendLine($"    {Services.LanguageService.T("Очистити mods/res_mods", "Clean mods/res_mods")}: {YesNo(_main.CleanMods)}");
            sb.AppendLine($"    {Services.LanguageService.T("Очистити кеш гри", "Clean game cache")}: {YesNo(_main.CleanCache)}");
            sb.AppendLine($"    {Services.LanguageService.T("Видалити реплеї", "Delete replays")}: {YesNo(_main.DeleteReplays)}");
            sb.AppendLine($"    {Services.LanguageService.T("Видалити оновлення", "Delete updates")}: {YesNo(_main.DeleteUpdates)}");
            sb.AppendLine($"    {Services.LanguageService.T("Видалити старі оновлення модів", "Delete old mod update folders")}: {YesNo(_main.DeleteOldModVersions)}");
            sb.AppendLine($"    {Services.LanguageService.T("Скинути налаштування гри", "Reset game settings")}: {YesNo(_main.ResetSettings)}");
            sb.AppendLine($"    {Services.LanguageService.T("Запам'ятати вибір модів", "Remember selected mods")}: {YesNo(_main.RememberSelectedMods)}");
            sb.AppendLine();
            sb.AppendLine(Services.LanguageService.T("Вибрані компоненти:", "Selected components:"));
            // Unlike the counts above, this listing prints every node flagged selected at any
            // depth, including group nodes, without the leaf, hidden or enabled filters.
            AppendSelected(sb, _main.Components, 1);
            var selectedTweaks = _main.PmodFunctions.Where(x => x.IsSelected).ToList();
            if (selectedTweaks.Count > 0)
            {
                sb.AppendLine();
                sb.AppendLine("Pmod|Tweaker:");
                foreach (var tweak in selectedTweaks)
                {
                    sb.AppendLine($"    • {tweak.DisplayName}");
                }
            }
            // Shows at most five leaves that are disabled with a stated reason, and no count of
            // any further ones.
            var skipped = all.Where(component => !component.HasChildren && !component.IsHidden && !component.IsEnabled && !string.IsNullOrWhiteSpace(component.DisabledReason)).Select(component => component.CleanName).Take(5).ToList();
            sb.AppendLine();
            if (skipped.Count == 0)
            {
                sb.AppendLine(Services.LanguageService.T("Сумісність: взаємовиключні варіанти перевірено.", "Compatibility: mutually exclusive variants have been checked."));
            }
            else
            {
                sb.AppendLine(Services.LanguageService.T("Сумісність: неактивні через вибрані альтернативи:", "Compatibility: disabled by selected alternatives:"));
                foreach (var item in skipped) sb.AppendLine($"    • {item}");
            }
            SummaryText.Text = sb.ToString();
        }

        private static string YesNo(bool value) => value ? Services.LanguageService.T("так", "yes") : Services.LanguageService.T("ні", "no");

        /// <summary>
        /// Each level adds four spaces of indent. Children are visited even when their parent is
        /// not selected, so a selected child still appears at its own depth.
        /// </summary>
        private void AppendSelected(System.Text.StringBuilder sb, IEnumerable<ModComponent> list, int level)
        {
            foreach (var component in list)
            {
                if (component.IsSelected)
                    sb.AppendLine($"{new string(' ', level * 4)}• {component.CleanName}");
                AppendSelected(sb, component.Children, level + 1);
            }
        }

        /// <summary>
        /// Depth-first pre-order traversal: each parent is yielded before its descendants.
        /// </summary>
        private static IEnumerable<ModComponent> Flatten(IEnumerable<ModComponent> components)
        {
            foreach (var component in components)
            {
                yield return component;
                foreach (var child in Flatten(component.Children))
                    yield return child;
            }
        }

        /// <summary>
        /// Starts from the parent, so a component is never its own category; the nearest ancestor
        /// flagged as top-level wins, and reaching the root without one gives "Other".
        /// </summary>
        private static string GetTopCategory(ModComponent component)
        {
            var current = component;
            while (current.Parent != null)
            {
                current = current.Parent;
                if (current.IsTopLevelCategory)
                    return current.CleanName;
            }
            return Services.LanguageService.T("Інше", "Other");
        }

        /// <summary>
        /// Decimal units: 1,500,000 bytes gives "1.5 MB", 2,499 gives "2 KB" after F0 rounding, 999
        /// gives "999 B", and zero or a negative total gives a dash.
        /// </summary>
        private static string FormatSize(long bytes) => bytes >= 1_000_000 ? $"{bytes / 1_000_000.0:F1} MB" : bytes >= 1_000 ? $"{bytes / 1_000.0:F0} KB" : bytes > 0 ? $"{bytes} B" : "—";
    }
}
