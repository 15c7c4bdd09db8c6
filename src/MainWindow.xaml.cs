/*
 * Lists the catalog rows as checkboxes, with a drop-down where a row has several
 * architecture-matching variants. It installs or uninstalls the chosen items on a background task,
 * and per-item rows and an overall bar update through the dispatcher. Chosen resolves each checked
 * row to its selected variant. Pass runs the items in order, then Done sums up and may ask for a
 * reboot. Preview flags from App open these dialogs and progress views at load without running
 * anything, and audit flags log layout overflow and message texts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DriverInstaller
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// The same list becomes Runner.AllItems, so uninstall plans can find sibling variants.
        /// </summary>
        private readonly List<Item> items = CloudCatalog.Build(App.Os64);
        /// <summary>
        /// Only rows with more than one variant get an entry here.
        /// </summary>
        private readonly Dictionary<Item, ComboBox> picks = new Dictionary<Item, ComboBox>();

        public MainWindow()
        {
            InitializeComponent();
            Runner.AllItems = items;
            Info.Text = App.SourceDir + "   " + (App.Os64 ? "x64" : "x86") + "   testsigning=" + SystemCheck.TestSigning;
            // PreviewToggles also shows hidden variants and wrong-architecture items as their own
            // checkboxes.
            foreach (Item it in items.Where(i => i.Visible || App.PreviewToggles))
            {
                CheckBox box = new CheckBox { Content = "[" + it.Category + "] " + it.Friendly + " (" + Scanner.Size(it.Size) + ")", IsChecked = !it.Excluded };
                // A click writes straight into the item's Excluded flag, which Chosen reads.
                box.Click += (s, e) => it.Excluded = box.IsChecked != true;
                Body.Children.Add(box);
                if (it.Variants != null && it.Variants.Count > 1)
                    Body.Children.Add(picks[it] = new ComboBox { ItemsSource = it.Variants.Select(v => v.FileName).ToList(), SelectedIndex = 0 });
            }
            string[] screen = (App.SimScreen ?? "").Split('x');
            double width, height;
            // A value such as 1024x768 caps the window at 1024 by 768; any other value is logged
            // and ignored.
            if (screen.Length == 2 && double.TryParse(screen[0], out width) && double.TryParse(screen[1], out height)) { MaxWidth = width; MaxHeight = height; }
            else if (App.SimScreen != null) Log.Write("layout.log", "--sim-screen " + App.SimScreen + " ignored");
            Loaded += (s, e) => Preview();
            // The audit runs after rendering, when layout slots exist.
            ContentRendered += (s, e) => { if (App.LayoutAudit) Log.Write("layout.log", Audit(this) + " elements do not fit"); };
        }

        private List<Item> Chosen()
        {
            return items.Where(i => (i.Visible || App.PreviewToggles) && !i.Excluded).Select(i => picks.ContainsKey(i) ? i.Variants[picks[i].SelectedIndex] : i).ToList();
        }

        private void OnInstall(object sender, RoutedEventArgs e)
        {
            List<Item> chosen = Chosen();
            if (chosen.Count == 0) Ask("Ничего не выбрано.", MessageBoxButton.OK);
            else Pass(chosen, false, true);
        }

        private void OnUninstall(object sender, RoutedEventArgs e)
        {
            Confirm(Chosen(), true);
        }

        private void Confirm(List<Item> chosen, bool run)
        {
            if (Ask("Удалить?\n" + string.Join("\n", chosen.Select(i => i.Friendly)), MessageBoxButton.YesNo) == MessageBoxResult.Yes) Pass(chosen, true, run);
        }

        private void Preview()
        {
            List<Item> rows = items.Where(i => i.Visible).ToList();
            // Preview passes run false, so the progress rows show but no command executes.
            if (App.PreviewProgress || App.PreviewUninstallProgress) Pass(rows, App.PreviewUninstallProgress, false);
            if (App.PreviewDone) Done(rows, new List<Item>());
            if (App.PreviewUninstall != null) Confirm(rows.Where(i => DryPlan.Matches(i, App.PreviewUninstall)).ToList(), false);
            if (App.PreviewReboot) Reboot();
        }

        /// <summary>
        /// With run false only the progress layout is built. With LegacyProgress the rows are
        /// updated but never added to the panel.
        /// </summary>
        private void Pass(List<Item> chosen, bool uninstall, bool run)
        {
            Body.Children.Clear();
            Buttons.Visibility = Visibility.Collapsed;
            List<ProgRow> rows = chosen.Select(i => new ProgRow(i.Friendly)).ToList();
            if (!App.LegacyProgress) rows.ForEach(r => Body.Children.Add(r.Panel));
            if (run) Task.Factory.StartNew(() =>
            {
                List<Item> failed = new List<Item>();
                // The sound scheme is blanked for the whole loop and restored on dispose, before
                // Done is invoked.
                using (AudioMute.Begin())
                {
                    for (int k = 0; k < chosen.Count; k++)
                    {
                        Item it = chosen[k];
                        // The bar shows items done before this one; for three items it moves to 0,
                        // 1/3 and 2/3, and Done then sets 1.
                        Dispatcher.Invoke(() => { Info.Text = it.Friendly; Smooth.To(Overall, (double)k / chosen.Count); });
                        rows[k].Set(uninstall ? "удаление" : "установка", 0.5);
                        if (App.DryRun) Log.Write("install.log", "dry run: " + (uninstall ? "uninstall " + it.FileName : it.Command));
                        // DryRun counts every item as done after logging its command; a real
                        // install succeeds on exit code 0 or 3010.
                        bool ok = App.DryRun || (uninstall ? Runner.Uninstall(it) : Runner.Ok(Runner.Install(it)));
                        rows[k].Set(ok ? "готово" : "ошибка", 1);
                        if (!ok) failed.Add(it);
                    }
                }
                Dispatcher.Invoke(() => Done(chosen, failed));
            });
        }

        private void Done(List<Item> chosen, List<Item> failed)
        {
            Smooth.To(Overall, 1);
            Info.Text = "Готово: " + (chosen.Count - failed.Count) + " из " + chosen.Count + ". Ошибки: " + string.Join(", ", failed.Select(i => i.Friendly));
            // A reboot is offered when any command exited with 3010 or test signing was switched
            // on.
            if (Runner.RebootNeeded || SystemCheck.RebootRequired) Reboot();
        }

        private void Reboot()
        {
            if (Ask("Нужна перезагрузка. Перезагрузить сейчас?", MessageBoxButton.YesNo) != MessageBoxResult.Yes) return;
            // PreviewNoReboot keeps the dialog but logs instead of restarting.
            if (App.PreviewNoReboot) Log.Write("install.log", "restart skipped");
            else Runner.Run("shutdown", "/r /t 0");
        }

        private MessageBoxResult Ask(string text, MessageBoxButton buttons)
        {
            if (App.ModalAudit) Log.Write("modal.log", text);
            return MessageBox.Show(this, text, Title, buttons);
        }

        private static int Audit(DependencyObject node)
        {
            FrameworkElement el = node as FrameworkElement;
            // Non-framework nodes get an empty slot and count zero, but their children are still
            // walked.
            Size slot = el == null ? new Size() : LayoutInformation.GetLayoutSlot(el).Size;
            // An element counts when its desired width or height exceeds its slot by more than
            // half a pixel.
            int count = el != null && (el.DesiredSize.Width > slot.Width + 0.5 || el.DesiredSize.Height > slot.Height + 0.5) ? 1 : 0;
            if (count > 0) Log.Write("layout.log", el.GetType().Name + " " + el.Name + " wants " + el.DesiredSize + ", has " + slot);
            for (int k = 0; k < VisualTreeHelper.GetChildrenCount(node); k++) count += Audit(VisualTreeHelper.GetChild(node, k));
            return count;
        }

        public class Smooth
        {
            public static bool Legacy;

            /// <summary>
            /// In legacy mode the value jumps; otherwise it animates over 300 ms.
            /// </summary>
            public static void To(ProgressBar bar, double value)
            {
                if (Legacy) bar.Value = value;
                else bar.BeginAnimation(RangeBase.ValueProperty, new DoubleAnimation(value, TimeSpan.FromMilliseconds(300)));
            }
        }

        /// <summary>
        /// One label and one bar ranging from 0 to 1 per item, safe to update from the worker task.
        /// </summary>
        public class ProgRow
        {
            public static bool NoStageFix;
            public readonly StackPanel Panel = new StackPanel();
            private readonly TextBlock label = new TextBlock();
            private readonly ProgressBar bar = new ProgressBar { Height = 10, Maximum = 1 };
            private readonly string name;

            public ProgRow(string name)
            {
                this.name = label.Text = name;
                Panel.Children.Add(label);
                Panel.Children.Add(bar);
            }

            // With the stage fix a late update never moves the bar back.
            public void Set(string stage, double value)
            {
                // BeginInvoke queues the change on the UI thread, so the worker does not wait for
                // it.
                bar.Dispatcher.BeginInvoke((Action)(() =>
                {
                    label.Text = name + ": " + stage;
                    if (NoStageFix || value >= bar.Value) bar.Value = value;
                }));
            }
        }
    }
}
