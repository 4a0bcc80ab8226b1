using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace EVLEREN.UI
{
    /// <summary>
    /// Small status panel for test pulses: an idle read-out of the mapped outputs, and while a pulse or
    /// pulse sequence plays, its title, route and a progress bar that runs for the pulse's length.
    /// </summary>
    public class EvlerenPulseVisualizationPanelControl : Border
    {
        private readonly TextBlock _title = new TextBlock { FontWeight = FontWeights.SemiBold, Foreground = Brushes.White, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly TextBlock _info = new TextBlock { Foreground = Brushes.LightGray, TextWrapping = TextWrapping.Wrap };
        private readonly ProgressBar _progress = new ProgressBar { Height = 6, Minimum = 0, Maximum = 1, Visibility = Visibility.Collapsed };
        private readonly DispatcherTimer _timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(50) };
        private DateTime _startUtc;
        private double _durationSeconds;
        private bool _raiseEndedWhenDone;

        public EvlerenPulseVisualizationPanelControl()
        {
            Background = new SolidColorBrush(Color.FromArgb(0xE0, 0x18, 0x18, 0x18));
            CornerRadius = new CornerRadius(6);
            Padding = new Thickness(10, 6, 10, 6);
            MinWidth = 260;
            // In a grid cell the panel keeps to the bottom-left corner instead of covering the cell.
            HorizontalAlignment = HorizontalAlignment.Left;
            VerticalAlignment = VerticalAlignment.Bottom;
            Margin = new Thickness(16);
            var stack = new StackPanel();
            stack.Children.Add(_title);
            stack.Children.Add(_info);
            stack.Children.Add(_progress);
            Child = stack;
            _timer.Tick += Timer_Tick;
        }

        /// <summary>
        /// Raised when a pulse or a pulse sequence has run its length.
        /// </summary>
        public event EventHandler PulseEnded;

        public bool IsPulseActive { get; private set; }

        public void SetIdleText(string title, string info)
        {
            if (IsPulseActive)
                return;
            _title.Text = title ?? string.Empty;
            _info.Text = info ?? string.Empty;
            _progress.Visibility = Visibility.Collapsed;
        }

        public void BeginPulse(string title, string info, double durationSeconds)
        {
            Start(title, info, durationSeconds, true);
        }

        /// <summary>
        /// A sequence runs for all its notes plus the gaps between them.
        /// </summary>
        public void BeginPulseSequence(string title, string info, double[] durationsSeconds, double[] frequenciesHz, double[] gapsSeconds)
        {
            double total = (durationsSeconds ?? new double[0]).Where(d => d > 0).Sum()
                + (gapsSeconds ?? new double[0]).Where(g => g > 0).Sum();
            Start(title, info, total, true);
        }

        /// <summary>
        /// Shows a gesture step for a moment without counting as a pulse.
        /// </summary>
        public void ShowGestureProgress(string title, string info, double seconds)
        {
            if (IsPulseActive)
                return;
            Start(title, info, seconds, false);
        }

        private void Start(string title, string info, double durationSeconds, bool isPulse)
        {
            _title.Text = title ?? string.Empty;
            _info.Text = info ?? string.Empty;
            _durationSeconds = double.IsNaN(durationSeconds) || durationSeconds <= 0 ? 0.75 : durationSeconds;
            _startUtc = DateTime.UtcNow;
            _raiseEndedWhenDone = isPulse;
            IsPulseActive = isPulse;
            _progress.Value = 0;
            _progress.Visibility = Visibility.Visible;
            _timer.Start();
        }

        private void Timer_Tick(object sender, EventArgs e)
        {
            double fraction = (DateTime.UtcNow - _startUtc).TotalSeconds / _durationSeconds;
            _progress.Value = Math.Min(1.0, fraction);
            if (fraction < 1.0)
                return;

            _timer.Stop();
            _progress.Visibility = Visibility.Collapsed;
            IsPulseActive = false;
            if (_raiseEndedWhenDone)
                PulseEnded?.Invoke(this, EventArgs.Empty);
        }
    }
}
