/*
 * Runs a modal WPF dialog where the user loads a Path of Building build from pasted text or an XML
 * file, picks one of its skill sets, previews its gem links and how many route steps will show
 * hints, then saves or removes it through the controller. Show wires local closures that share
 * mutable state: candidate (the build being previewed), busy (an import is running) and one
 * CancellationTokenSource that closing the window cancels. Both sources go through importBuild,
 * which locks the inputs, awaits a loader and then refills the preview through updatePreview and
 * updateRequirementList. ReadFile is the file loader and runs off the UI thread.
 */
using System;
using System.Linq;
using System.IO;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;

namespace Elvivia.Leveling
{
    internal static class PobDialog
    {
        /// <summary>
        /// Falls back to a numbered name when Title is null, empty or whitespace, so an untitled
        /// set with Id 3 is listed as "技能組 3".
        /// </summary>
        internal static string SetName(PobSkillSet set)
        {
            return string.IsNullOrWhiteSpace(set.Title) ? "技能組 " + set.Id : set.Title;
        }

        /// <summary>
        /// Returns true only when DialogResult was set to true, which happens after a successful
        /// apply or clear. Cancel, closing the window or a failed save all return false.
        /// </summary>
        internal static bool Show(Window owner, LevelingController controller)
        {
            var preview = new StackPanel();
            // The token source is disposed when ShowDialog returns. Until then, closing the window
            // cancels it, and pending imports check it before they touch the UI.
            using (var cancellation = new CancellationTokenSource())
            {
                var window = LevelingDialogs.Dialog(owner, "匯入我的 PoB", 590, 625);
                var shell = new DockPanel { Margin = new Thickness(18) };
                var buttons = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
                DockPanel.SetDock(buttons, Dock.Bottom);
                shell.Children.Add(buttons);
                var content = new StackPanel();
                shell.Children.Add(new ScrollViewer { Content = content, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
                window.Content = shell;
                window.Closed += delegate { cancellation.Cancel(); };

                content.Children.Add(LevelingWindow.Text("貼上 pobb.in 連結或 PoB 匯出碼", 17, LevelingWindow.Gold));
                var input = new TextBox
                {
                    Name = "pobInput",
                    MinHeight = 64,
                    MaxHeight = 96,
                    MaxLength = 2800000,
                    AcceptsReturn = true,
                    TextWrapping = TextWrapping.Wrap,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    Padding = new Thickness(8),
                    Margin = new Thickness(0, 8, 0, 8)
                };
                content.Children.Add(input);
                // Both source buttons start with empty handlers. Their real Click handlers are
                // attached near the end of Show, once importBuild exists.
                var read = LevelingWindow.Button("讀取 PoB", delegate { });
                var sourceButtons = new WrapPanel { Margin = new Thickness(0, 0, 0, 3) };
                var fileButton = LevelingWindow.Button("開啟 PoB XML 檔", delegate { });
                fileButton.Margin = new Thickness(5, 0, 0, 0);
                sourceButtons.Children.Add(read);
                sourceButtons.Children.Add(fileButton);
                content.Children.Add(sourceButtons);
                var status = LevelingWindow.Text("", 13, LevelingWindow.Muted);
                status.Margin = new Thickness(0, 10, 0, 8);
                content.Children.Add(status);
                content.Children.Add(preview);
                var classLine = LevelingWindow.Text("", 15, LevelingWindow.Gold);
                preview.Children.Add(classLine);
                var sets = new ComboBox { Name = "pobSkillSets", MinHeight = 30, Margin = new Thickness(0, 6, 0, 9), MinWidth = 120 };
                preview.Children.Add(sets);
                var gems = new StackPanel();
                preview.Children.Add(gems);
                // Starts as the saved build, so the dialog opens showing its preview and the
                // remove button.
                PobBuild candidate = controller.ImportedPob;
                bool busy = false;

                var clear = LevelingWindow.Button("移除目前流派", delegate
                {
                    if (MessageBox.Show(window, "移除已儲存的 PoB 流派與寶石提醒？", "匯入我的 PoB",
                        MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) { return; }
                    // Passing null with set 0 removes the saved build. Setting DialogResult closes
                    // the window and makes Show return true.
                    try { controller.SetPob(null, 0); window.DialogResult = true; }
                    catch (Exception e) { status.Text = e.Message; }
                });
                clear.Visibility = candidate == null ? Visibility.Collapsed : Visibility.Visible;
                var cancel = LevelingWindow.Button("取消", window.Close);
                var apply = LevelingWindow.Button("套用到拓荒路線", delegate
                {
                    if (candidate == null) { return; }
                    // The Tag holds the PobSkillSet that updatePreview stored on each item.
                    var selected = (sets.SelectedItem as ComboBoxItem)?.Tag as PobSkillSet;
                    if (selected == null) { return; }
                    try { controller.SetPob(candidate, selected.Id); window.DialogResult = true; }
                    catch (Exception e) { status.Text = "無法儲存流派。" + e.Message; }
                }, true);
                foreach (var button in new[] { clear, cancel, apply })
                {
                    button.Margin = new Thickness(4, 8, 0, 0);
                    buttons.Children.Add(button);
                }

                // Rebuilds the gem panel from scratch. It is also the only place that decides
                // whether apply is enabled, so every change to busy, candidate or the selection
                // must end with a call to it.
                Action updateRequirementList = delegate
                {
                    gems.Children.Clear();
                    var selected = (sets.SelectedItem as ComboBoxItem)?.Tag as PobSkillSet;
                    apply.IsEnabled = !busy && candidate != null && selected != null;
                    if (selected == null || candidate == null) { return; }
                    int linked = PobGemGuide.BuildHints(candidate, selected, controller.Campaign).Count;
                    var note = LevelingWindow.Text(
                        linked == 0 ? "目前路線沒有對應這組寶石的任務或商人步驟。"
                                    : "目前路線有 " + linked + " 個步驟會顯示這組寶石的取得提醒。",
                        13, LevelingWindow.Gold);
                    note.Margin = new Thickness(0, 0, 0, 10);
                    gems.Children.Add(note);
                    // Counts the groups for the fallback labels "連線 1", "連線 2" and so on. It stays
                    // 0 only when the set has no groups, which shows the empty-set message.
                    int linkIndex = 0;
                    foreach (var group in selected.Groups)
                    {
                        linkIndex++;
                        // Gems whose display name is blank are dropped. A group where every name
                        // is blank still gets its label and an empty line.
                        var names = group.Gems.Select(PobGemGuide.DisplayName).Where(delegate(string name) {
                            return !string.IsNullOrWhiteSpace(name);
                        });
                        string label = string.IsNullOrWhiteSpace(group.Label) ? "連線 " + linkIndex : group.Label;
                        gems.Children.Add(LevelingWindow.Text(label, 12, LevelingWindow.Muted));
                        var line = LevelingWindow.Text(string.Join(" － ", names), 15, LevelingWindow.Ink);
                        line.Margin = new Thickness(0, 2, 0, 9);
                        gems.Children.Add(line);
                    }
                    if (linkIndex == 0)
                    {
                        gems.Children.Add(LevelingWindow.Text("這組沒有已啟用的寶石。", 13, LevelingWindow.Muted));
                    }
                };

                // Refills the combo box and selects the set whose Id matches selectedId, or else
                // the first set. For example, with sets 1 and 2 and an id of 2, set 2 is chosen,
                // while an id of 0 selects set 1. The final call keeps the gem list and the apply
                // button in step, even when no selection event fires.
                Action<int> updatePreview = delegate(int selectedId)
                {
                    sets.Items.Clear();
                    preview.Visibility = candidate == null ? Visibility.Collapsed : Visibility.Visible;
                    if (candidate != null)
                    {
                        // Drops blank parts and the literal "None", so a build with no ascendancy
                        // shows only the class and the prompt.
                        classLine.Text = string.Join(" · ", new[] {
                            PobTreeGuide.ClassLabel(candidate.ClassName),
                            PobTreeGuide.AscendancyLabel(candidate.AscendancyName),
                            "選擇拓荒使用的技能組"
                        }.Where(delegate(string name) { return !string.IsNullOrWhiteSpace(name) && name != "None"; }));
                        foreach (var set in candidate.SkillSets)
                        {
                            sets.Items.Add(new ComboBoxItem { Content = SetName(set), Tag = set });
                        }
                        sets.SelectedItem = sets.Items.Cast<ComboBoxItem>().FirstOrDefault(
                            delegate(ComboBoxItem item) { return ((PobSkillSet)item.Tag).Id == selectedId; });
                        if (sets.SelectedIndex < 0 && sets.Items.Count > 0) { sets.SelectedIndex = 0; }
                    }
                    updateRequirementList();
                };

                Func<Func<Task<PobBuild>>, string, Task> importBuild = async delegate(Func<Task<PobBuild>> load, string label)
                {
                    // Refuses re-entry while a load is still running.
                    if (busy) { return; }
                    busy = true;
                    clear.IsEnabled = read.IsEnabled = apply.IsEnabled = fileButton.IsEnabled = false;
                    // Clears the old build before awaiting, so a stale preview can't be applied
                    // while the new one loads.
                    candidate = null;
                    updatePreview(0);
                    input.IsReadOnly = true;
                    status.Text = "正在讀取 PoB…";
                    try
                    {
                        candidate = await load();
                        // The window may have closed during the await. Returning here skips UI
                        // work, and the guarded finally block skips it too.
                        if (cancellation.IsCancellationRequested) { return; }
                        updatePreview(candidate.ActiveSkillSetId);
                        status.Text = label + "請確認技能組，再套用到拓荒路線。";
                    }
                    catch (OperationCanceledException) when (cancellation.IsCancellationRequested) { return; }
                    catch (Exception e) { if (!cancellation.IsCancellationRequested) { status.Text = "讀取失敗。" + e.Message; } }
                    finally
                    {
                        busy = false;
                        if (!cancellation.IsCancellationRequested)
                        {
                            clear.IsEnabled = fileButton.IsEnabled = true;
                            // Read is re-enabled only for non-blank input. After a file import the
                            // box was cleared, so it stays disabled.
                            read.IsEnabled = !string.IsNullOrWhiteSpace(input.Text);
                            input.IsReadOnly = false;
                            // Runs again now that busy is false, because apply was left disabled
                            // while the load ran.
                            updateRequirementList();
                        }
                    }
                };

                sets.SelectionChanged += delegate { updateRequirementList(); };
                read.IsEnabled = false;
                // Any non-blank text discards the previewed build until Read is clicked again.
                // Clearing the box brings back the saved build and its saved set.
                input.TextChanged += delegate
                {
                    if (busy) { return; }
                    bool entering = !string.IsNullOrWhiteSpace(input.Text);
                    read.IsEnabled = entering;
                    candidate = entering ? null : controller.ImportedPob;
                    updatePreview(controller.SelectedPobSet?.Id ?? 0);
                    status.Text = "";
                };
                // An empty label leaves only the confirmation prompt in the status line.
                read.Click += async delegate { await importBuild(delegate { return PobImporter.ImportAsync(input.Text, cancellation.Token); }, ""); };
                fileButton.Click += async delegate
                {
                    var pick = new OpenFileDialog { Filter = "PoB 流派 (*.xml)|*.xml", CheckFileExists = true };
                    if (pick.ShowDialog(window) != true) { return; }
                    // Clearing fires TextChanged before busy is set, which briefly restores the
                    // saved build. importBuild then replaces it.
                    input.Clear();
                    // The token only stops the task if cancellation has already happened before it
                    // starts. ReadFile itself never checks it.
                    await importBuild(delegate { return Task.Run(delegate { return ReadFile(pick.FileName); }, cancellation.Token); },
                        Path.GetFileName(pick.FileName) + "　");
                };
                updatePreview(controller.SelectedPobSet?.Id ?? 0);
                if (candidate != null) { status.Text = "目前套用的流派，可在下方切換技能組。"; }
                window.Loaded += delegate { input.Focus(); };
                return window.ShowDialog() == true;
            }
        }

        /// <summary>
        /// Opens with FileShare.Read so the file can stay open in other readers. It rejects files
        /// over 6 × 1024 × 1024 = 6,291,456 bytes before reading anything.
        /// </summary>
        internal static PobBuild ReadFile(string path)
        {
            using (var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            {
                if (file.Length > 6 * 1024 * 1024L) { throw new InvalidDataException("PoB XML 檔案超過 6 MB。"); }
                // The strict UTF-8 decoder throws on invalid byte sequences instead of
                // substituting characters. A byte order mark, when present, picks the encoding
                // instead.
                using (var reader = new StreamReader(file, new UTF8Encoding(false, true), true))
                {
                    return PobImporter.Parse(reader.ReadToEnd());
                }
            }
        }
    }
}
