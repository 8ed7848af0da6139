/*
 * Shows the current AppSettings in editable controls, checks the input when Save is clicked, and
 * builds a new AppSettings that the caller reads from ResultSettings after the dialog closes with
 * a true result. Overlay opacity, font size, overlay size and room code have no controls here, so
 * they are kept in fields and copied into the result unchanged. Any failed check shows a warning
 * and leaves the window open with ResultSettings still null. When forceUsername is set, the window
 * refuses to close until a save has succeeded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using WWMTool.Models;

namespace WWMTool
{
    public partial class SettingsWindow : Window
    {
        /// <summary>
        /// Stays null on cancel or failed checks. It is assigned just before Close, which lets the
        /// forced-username closing guard allow the close.
        /// </summary>
        public AppSettings? ResultSettings { get; private set; }

        private readonly bool _forceUsername;
        /// <summary>
        /// These values are read once from the incoming settings and written back as they are, so
        /// saving here never changes them.
        /// </summary>
        private readonly double _currentOpacity;
        private readonly double _currentFontSize;
        private readonly double _currentOverlayWidth;
        private readonly double _currentOverlayHeight;
        private readonly string _currentRoomCode;
        private int _currentVolume;

        public SettingsWindow(AppSettings current, bool forceUsername)
        {
            InitializeComponent();
            _forceUsername = forceUsername;
            _currentOpacity = current.OverlayOpacity;
            _currentFontSize = current.OverlayFontSize;
            _currentOverlayWidth = current.OverlayWidth;
            _currentOverlayHeight = current.OverlayHeight;
            // A null room code becomes an empty string, so the saved settings never carry a null
            // RoomCode.
            _currentRoomCode = current.RoomCode ?? string.Empty;
            _currentVolume = current.NotificationVolume;

            UsernameTextBox.Text = current.Username;
            VolumeSlider.Value = current.NotificationVolume;
            VolumePercentText.Text = $"{current.NotificationVolume}%";
            CtrlCheckBox.IsChecked = current.HotkeyCtrl;
            AltCheckBox.IsChecked = current.HotkeyAlt;
            ShiftCheckBox.IsChecked = current.HotkeyShift;
            // The box shows only the first character, uppercased (a stored "f5" shows as "F"). A
            // blank or whitespace key falls back to "O". The other hotkeys use "B", "L" and "T"
            // the same way.
            HotkeyKeyTextBox.Text = string.IsNullOrWhiteSpace(current.HotkeyKey)
                ? "O"
                : current.HotkeyKey[..1].ToUpperInvariant();

            BcCtrlCheckBox.IsChecked = current.BroadcastHotkeyCtrl;
            BcAltCheckBox.IsChecked = current.BroadcastHotkeyAlt;
            BcShiftCheckBox.IsChecked = current.BroadcastHotkeyShift;
            BcHotkeyKeyTextBox.Text = string.IsNullOrWhiteSpace(current.BroadcastHotkeyKey)
                ? "B"
                : current.BroadcastHotkeyKey[..1].ToUpperInvariant();

            OcrCtrlCheckBox.IsChecked = current.OcrHotkeyCtrl;
            OcrAltCheckBox.IsChecked = current.OcrHotkeyAlt;
            OcrShiftCheckBox.IsChecked = current.OcrHotkeyShift;
            OcrHotkeyKeyTextBox.Text = string.IsNullOrWhiteSpace(current.OcrHotkeyKey)
                ? "L"
                : current.OcrHotkeyKey[..1].ToUpperInvariant();

            TimerCtrlCheckBox.IsChecked = current.TimerHotkeyCtrl;
            TimerAltCheckBox.IsChecked = current.TimerHotkeyAlt;
            TimerShiftCheckBox.IsChecked = current.TimerHotkeyShift;
            TimerHotkeyKeyTextBox.Text = string.IsNullOrWhiteSpace(current.TimerHotkeyKey)
                ? "T"
                : current.TimerHotkeyKey[..1].ToUpperInvariant();

            // Without this, the title-bar close button or Alt+F4 could dismiss first-time setup
            // with no username saved.
            if (_forceUsername)
            {
                // For first-time setup, block escape/cancel by disabling the Cancel button
                CancelButton.IsEnabled = false;
                // Cancels every close attempt while ResultSettings is null. SaveButton_Click sets
                // it before calling Close, so only a valid save gets through.
                Closing += (_, e) =>
                {
                    if (ResultSettings == null)
                        e.Cancel = true;
                };
            }
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            // Checks run in order: username first, then the four modifier rules. The first failure
            // returns immediately.
            var username = UsernameTextBox.Text.Trim();
            // Key text is only trimmed and uppercased here, and its length is not checked.
            var key = HotkeyKeyTextBox.Text.Trim().ToUpperInvariant();
            var bcKey = BcHotkeyKeyTextBox.Text.Trim().ToUpperInvariant();
            var ocrKey = OcrHotkeyKeyTextBox.Text.Trim().ToUpperInvariant();
            var timerKey = TimerHotkeyKeyTextBox.Text.Trim().ToUpperInvariant();

            if (string.IsNullOrWhiteSpace(username))
            {
                MessageBox.Show(this, "Username is required.", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // IsChecked is a nullable bool, so an indeterminate or null state counts as unchecked.
            bool ctrl = CtrlCheckBox.IsChecked ?? false;
            bool alt = AltCheckBox.IsChecked ?? false;
            bool shift = ShiftCheckBox.IsChecked ?? false;
            bool bcCtrl = BcCtrlCheckBox.IsChecked ?? false;
            bool bcAlt = BcAltCheckBox.IsChecked ?? false;
            bool bcShift = BcShiftCheckBox.IsChecked ?? false;
            bool ocrCtrl = OcrCtrlCheckBox.IsChecked ?? false;
            bool ocrAlt = OcrAltCheckBox.IsChecked ?? false;
            bool ocrShift = OcrShiftCheckBox.IsChecked ?? false;
            bool timerCtrl = TimerCtrlCheckBox.IsChecked ?? false;
            bool timerAlt = TimerAltCheckBox.IsChecked ?? false;
            bool timerShift = TimerShiftCheckBox.IsChecked ?? false;

            // Each hotkey needs at least one of Ctrl, Alt or Shift. For example, if the Show
            // hotkey has no boxes ticked, this fails before the broadcast hotkey is even checked.
            if (!ctrl && !alt && !shift)
            {
                MessageBox.Show(this, "Show hotkey needs at least one modifier (Ctrl/Alt/Shift).", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!bcCtrl && !bcAlt && !bcShift)
            {
                MessageBox.Show(this, "Broadcast hotkey needs at least one modifier (Ctrl/Alt/Shift).", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!ocrCtrl && !ocrAlt && !ocrShift)
            {
                MessageBox.Show(this, "OCR scan hotkey needs at least one modifier (Ctrl/Alt/Shift).", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (!timerCtrl && !timerAlt && !timerShift)
            {
                MessageBox.Show(this, "Timer hotkey needs at least one modifier (Ctrl/Alt/Shift).", "Settings", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // A new object is built instead of editing the one passed to the constructor, so the
            // caller's instance is untouched here. The volume cast truncates, so 57.8 becomes 57.
            ResultSettings = new AppSettings
            {
                Username = username,
                RoomCode = _currentRoomCode,
                HotkeyCtrl = ctrl,
                HotkeyAlt = alt,
                HotkeyShift = shift,
                HotkeyKey = key,
                BroadcastHotkeyCtrl = bcCtrl,
                BroadcastHotkeyAlt = bcAlt,
                BroadcastHotkeyShift = bcShift,
                BroadcastHotkeyKey = bcKey,
                OcrHotkeyCtrl = ocrCtrl,
                OcrHotkeyAlt = ocrAlt,
                OcrHotkeyShift = ocrShift,
                OcrHotkeyKey = ocrKey,
                TimerHotkeyCtrl = timerCtrl,
                TimerHotkeyAlt = timerAlt,
                TimerHotkeyShift = timerShift,
                TimerHotkeyKey = timerKey,
                OverlayOpacity = _currentOpacity,
                OverlayFontSize = _currentFontSize,
                OverlayWidth = _currentOverlayWidth,
                OverlayHeight = _currentOverlayHeight,
                NotificationVolume = (int)VolumeSlider.Value
            };

            // A true DialogResult signals to the ShowDialog caller that ResultSettings holds the
            // new values.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Leaves ResultSettings null. In forced-username mode this button is disabled, so this
            // path can't be reached there.
            DialogResult = false;
            Close();
        }

        private void VolumeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // ValueChanged can fire while InitializeComponent is still building the controls,
            // before VolumePercentText is assigned, hence the null check.
            if (VolumePercentText != null)
                VolumePercentText.Text = $"{(int)e.NewValue}%";
        }

        private void TestSoundButton_Click(object sender, RoutedEventArgs e)
        {
            // Converts the slider's percentage to a fraction, so 75 becomes 0.75. This plays the
            // unsaved slider value without changing any settings.
            MainWindow.PlayNotificationSoundAtVolume(VolumeSlider.Value / 100.0);
        }
    }
}
