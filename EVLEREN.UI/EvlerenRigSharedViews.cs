/*
 * Provides two overlays. The first is a read-out that binds text rows to named properties of its
 * data context and raises host commands. The second is a detail header that shows a title and
 * starts collapsed. Neither overlay computes anything; both ask the host for work through events
 * that carry a command or a view id. The read-out's command buttons raise their command and then
 * re-read every binding, so values written by a synchronous handler show at once.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;

namespace EVLEREN.UI
{
    /// <summary>
    /// Shared FOV read-out: the computed fields of view and the per-game advice of the bound settings
    /// object, with buttons that ask the host to compute, detect the screen aspect, open or reload the
    /// game map, and go back to the rig. The host keeps the inputs.
    /// </summary>
    public class EvlerenRigFovControl : Border
    {
        /// <summary>
        /// Each entry pairs a label with a binding path on the data context, and the rows are built
        /// in this order. Paths ending in Deg are formatted with one decimal, so 59.874 shows as
        /// 59.9; the other paths show exactly as the binding returns them.
        /// </summary>
        private static readonly string[][] Lines =
        {
            new[] { "Horizontal FOV (deg)", "FovHFovDeg" },
            new[] { "Vertical FOV (deg)", "FovVFovDeg" },
            new[] { "Triples horizontal FOV (deg)", "FovTriplesHFovDeg" },
            new[] { "Status", "FovStatus" },
            new[] { "Game", "FovGameId" },
            new[] { "Game advice", "FovGameAdvice" },
            new[] { "Game map", "FovGameMappingStatus" },
        };

        /// <summary>
        /// Keeps each value TextBlock so RefreshVisuals can reach its binding later.
        /// </summary>
        private readonly List<TextBlock> _values = new List<TextBlock>();

        public EvlerenRigFovControl()
        {
            Name = "SharedRigFov";
            Background = new SolidColorBrush(Color.FromArgb(0xF0, 0x1C, 0x1C, 0x1C));
            Padding = new Thickness(16);
            Width = 380;
            var stack = new StackPanel();
            stack.Children.Add(new TextBlock { Text = "FOV Advisor", FontSize = 16, FontWeight = FontWeights.Bold, Foreground = Brushes.White });
            foreach (string[] line in Lines)
            {
                var row = new DockPanel { Margin = new Thickness(0, 4, 0, 0) };
                var label = new TextBlock { Text = line[0] + ": ", Foreground = Brushes.LightGray };
                var value = new TextBlock { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap };
                // The binding names no source, so it resolves against the inherited DataContext.
                // The ordinal EndsWith makes the Deg test case-exact, so a path ending in "deg"
                // would get no number format.
                value.SetBinding(TextBlock.TextProperty, new Binding(line[1]) { StringFormat = line[1].EndsWith("Deg", StringComparison.Ordinal) ? "0.0" : null });
                _values.Add(value);
                DockPanel.SetDock(label, Dock.Left);
                row.Children.Add(label);
                row.Children.Add(value);
                stack.Children.Add(row);
            }

            var buttons = new WrapPanel { Margin = new Thickness(0, 10, 0, 0) };
            buttons.Children.Add(CommandButton("Compute", EvlerenUiHostCommand.ComputeFov));
            buttons.Children.Add(CommandButton("Detect aspect", EvlerenUiHostCommand.DetectAspect));
            buttons.Children.Add(CommandButton("Open map", EvlerenUiHostCommand.OpenFovMap));
            buttons.Children.Add(CommandButton("Reload map", EvlerenUiHostCommand.ReloadFovMap));
            var back = new Button { Content = "Back to rig", Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2, 8, 2) };
            // This goes to the rig overview, whereas the detail header's back button asks for the
            // plain rig view.
            back.Click += (s, e) => ViewRequested?.Invoke(this, new EvlerenUiViewRequestEventArgs(EvlerenUiViewId.RigOverview));
            buttons.Children.Add(back);
            stack.Children.Add(buttons);
            Child = stack;
        }

        public event EventHandler<EvlerenUiHostCommandRequestedEventArgs> HostCommandRequested;

        public event EventHandler<EvlerenUiViewRequestEventArgs> ViewRequested;

        /// <summary>
        /// Re-reads every value from the bound settings object.
        /// </summary>
        public void RefreshVisuals()
        {
            // UpdateTarget pulls the current source value even when the source has raised no
            // change notification. The null check skips any TextBlock that no longer has a
            // binding.
            foreach (TextBlock value in _values)
                BindingOperations.GetBindingExpression(value, TextBlock.TextProperty)?.UpdateTarget();
        }

        private Button CommandButton(string text, EvlerenUiHostCommand command)
        {
            var button = new Button { Content = text, Margin = new Thickness(0, 0, 6, 6), Padding = new Thickness(8, 2, 8, 2) };
            button.Click += (s, e) =>
            {
                // Raised with this control as the sender, not the button. The refresh runs only
                // after every handler has returned.
                HostCommandRequested?.Invoke(this, new EvlerenUiHostCommandRequestedEventArgs(command));
                RefreshVisuals();
            };
            return button;
        }
    }

    /// <summary>
    /// Shared header of the rig detail view: names the detail the host shows and offers the way back
    /// to the rig. The host's own detail drawing stays where it is.
    /// </summary>
    public class EvlerenRigDetailControl : Border
    {
        private readonly TextBlock _title = new TextBlock { Foreground = Brushes.White, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

        public EvlerenRigDetailControl()
        {
            Name = "SharedRigDetailHeader";
            Background = new SolidColorBrush(Color.FromArgb(0xC0, 0x10, 0x10, 0x10));
            Padding = new Thickness(8, 4, 8, 4);
            // The header starts collapsed; only ShowDetail makes it visible.
            Visibility = Visibility.Collapsed;
            var back = new Button { Content = "Rig", Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(8, 0, 8, 0) };
            back.Click += (s, e) => ViewRequested?.Invoke(this, new EvlerenUiViewRequestEventArgs(EvlerenUiViewId.Rig));
            var row = new StackPanel { Orientation = Orientation.Horizontal };
            row.Children.Add(back);
            row.Children.Add(_title);
            Child = row;
        }

        public event EventHandler<EvlerenUiViewRequestEventArgs> ViewRequested;

        public string DetailTitle => _title.Text;

        public void ShowDetail(string title)
        {
            // A null title becomes an empty string, so DetailTitle does not return null after a
            // show.
            _title.Text = title ?? string.Empty;
            Visibility = Visibility.Visible;
        }

        public void ClearDetail()
        {
            // The title is reset as well as hidden, so DetailTitle reads empty while the header is
            // collapsed.
            _title.Text = string.Empty;
            Visibility = Visibility.Collapsed;
        }
    }
}
