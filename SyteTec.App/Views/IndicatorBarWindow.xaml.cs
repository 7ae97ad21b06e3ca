using System;
using System.Windows;
using System.Windows.Media;
using SyteTec.Core.Network;

namespace SyteTec.App.Views
{
    /// <summary>
    /// Schmale Leiste am oberen Bildschirmrand, deren Farbe den Netzwerkstatus zeigt.
    /// </summary>
    public partial class IndicatorBarWindow : Window
    {
        private readonly NetworkMonitor _networkMonitor;
        private double _onlineOpacity = 1.0;

        public IndicatorBarWindow(NetworkMonitor networkMonitor)
        {
            InitializeComponent();

            _networkMonitor = networkMonitor ?? throw new ArgumentNullException(nameof(networkMonitor));
            _networkMonitor.StatusChanged += OnStatusChanged;
            ShowState(_networkMonitor.CurrentState);
        }

        /// <summary>
        /// Opacity of the bar while Online (0 to 1); NoInternet and Offline are always fully
        /// opaque.
        /// </summary>
        public double OnlineOpacity
        {
            get => _onlineOpacity;
            set
            {
                _onlineOpacity = value;
                ShowState(_networkMonitor.CurrentState);
            }
        }

        /// <summary>
        /// Lays the bar along the top edge of the primary screen, full width.
        /// </summary>
        public void PositionWindow()
        {
            Left = 0;
            Top = 0;
            Width = SystemParameters.PrimaryScreenWidth;
        }

        private void OnStatusChanged(object? sender, NetworkState newState)
        {
            // The monitor raises the event on whichever thread ran the check.
            Dispatcher.Invoke(() => ShowState(newState));
        }

        private void ShowState(NetworkState state)
        {
            Bar.Background = state switch
            {
                NetworkState.Online => Brushes.Green,
                NetworkState.NoInternet => Brushes.Orange,
                _ => Brushes.Red
            };
            Bar.Opacity = state == NetworkState.Online ? _onlineOpacity : 1.0;
        }

        protected override void OnClosed(EventArgs e)
        {
            _networkMonitor.StatusChanged -= OnStatusChanged;
            base.OnClosed(e);
        }
    }
}
