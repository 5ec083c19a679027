/*
 * Settings window that loads the current OverlayController state into its sliders, combo boxes,
 * radio buttons and checkbox, then pushes each user change back to the controller and asks
 * SettingsService to save a snapshot. The _isInitialized flag makes every change handler return
 * early while the constructor fills the controls, and whenever code sets a control itself, so
 * those writes are not treated as user edits. Closing the window hides it unless the app is
 * exiting, and any pending save is flushed first.
 */
using System;
using System.ComponentModel;
using System.Windows;
using CtrlScope.Models;
using CtrlScope.Services;
using Color = System.Windows.Media.Color;
using SolidColorBrush = System.Windows.Media.SolidColorBrush;
using MessageBox = System.Windows.MessageBox;
using WinFormsColorDialog = System.Windows.Forms.ColorDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using Brushes = System.Windows.Media.Brushes;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Hyperlink = System.Windows.Documents.Hyperlink;
using Run = System.Windows.Documents.Run;
using RoutedPropertyChangedEventArgs = System.Windows.RoutedPropertyChangedEventArgs<double>;
using SelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;

namespace CtrlScope.Views;

public partial class MainWindow : Window
{
    private readonly OverlayController _controller;
    private readonly SettingsService _settingsService;
    /// <summary>
    /// Held here because the colour comes from a dialog rather than a control, and
    /// ApplyAppearanceFromControls needs it when it rebuilds the appearance.
    /// </summary>
    private Color _borderColor;
    /// <summary>
    /// False while controls are set from code; handlers check it so they don't write back to the
    /// controller or save.
    /// </summary>
    private bool _isInitialized;

    public MainWindow(OverlayController controller, SettingsService settingsService)
    {
        _controller = controller;
        _settingsService = settingsService;

        InitializeComponent();

        // The trial banner shows the remaining days and then a purchase link that opens the
        // purchase page with this window as owner.
        TrialBanner.Inlines.Add(new Run($"【Trial】使用期限まで残り {App.TrialRemainingDays} 日／"));

        var purchaseLink = new Hyperlink(new Run("購入はこちら"));
        purchaseLink.Click += (_, _) => App.OpenPurchasePage(this);
        TrialBanner.Inlines.Add(purchaseLink);
        TrialBanner.Visibility = Visibility.Visible;

        // Limits the window to the usable screen height so it never extends past the work area.
        MaxHeight = SystemParameters.WorkArea.Height;

        var appearance = _controller.Appearance;
        _borderColor = appearance.BorderColor;

        RadiusSlider.Value = appearance.Radius;
        BorderThicknessSlider.Value = appearance.BorderThickness;
        // The controller stores opacity as a fraction and the slider uses percent, so 0.6 becomes
        // 60.
        BorderOpacitySlider.Value = appearance.BorderOpacity * 100;
        MagnifierZoomSlider.Value = _controller.MagnifierZoom;
        DesktopModeRadioButton.IsChecked = !_controller.WindowPeelingEnabled;
        WindowPeelingModeRadioButton.IsChecked = _controller.WindowPeelingEnabled;
        BorderColorSwatch.Fill = new SolidColorBrush(_borderColor);
        UpdateValueTexts();
        SelectTriggerKeyItem(TriggerKeyComboBox, _controller.TriggerKey);
        SelectTriggerKeyItem(MagnifierTriggerKeyComboBox, _controller.MagnifierTriggerKey);
        AutoStartCheckBox.IsChecked = StartupShortcutService.IsEnabled;

        // Set only after every control is filled, so the change events raised by the assignments
        // above are ignored.
        _isInitialized = true;
        _controller.MagnifierZoomChanged += OnMagnifierZoomChanged;

        Closing += OnClosing;

    }

    /// <summary>
    /// Flushes first so pending settings are written whether the window only hides or the app
    /// really exits. The zoom subscription is removed only on a real exit, because a hidden window
    /// keeps receiving updates.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        _settingsService.Flush();

        if (!App.IsExiting)
        {
            e.Cancel = true;
            Hide();
        }
        else
        {
            _controller.MagnifierZoomChanged -= OnMagnifierZoomChanged;
        }
    }

    private void OnAppearanceControlChanged(object sender, RoutedPropertyChangedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        UpdateValueTexts();
        ApplyAppearanceFromControls();
    }

    private void BorderColorButton_Click(object sender, RoutedEventArgs e)
    {
        // The WinForms dialog uses System.Drawing colours, so the WPF colour is converted channel
        // by channel, including alpha.
        using var dialog = new WinFormsColorDialog
        {
            Color = System.Drawing.Color.FromArgb(_borderColor.A, _borderColor.R, _borderColor.G, _borderColor.B)
        };

        if (dialog.ShowDialog() != WinFormsDialogResult.OK)
        {
            return;
        }

        // Alpha comes from the dialog's colour and replaces the current alpha.
        _borderColor = Color.FromArgb(dialog.Color.A, dialog.Color.R, dialog.Color.G, dialog.Color.B);
        BorderColorSwatch.Fill = new SolidColorBrush(_borderColor);
        ApplyAppearanceFromControls();
    }

    /// <summary>
    /// The item's Tag holds the TriggerKey name. If the new key overlaps the magnifier key, the
    /// selection is reverted and nothing is saved. If the tag doesn't parse, the handler does
    /// nothing.
    /// </summary>
    private void TriggerKeyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || TriggerKeyComboBox.SelectedItem is not ComboBoxItem selectedItem)
        {
            return;
        }

        if (Enum.TryParse(selectedItem.Tag as string, out TriggerKey triggerKey))
        {
            if (triggerKey.Overlaps(_controller.MagnifierTriggerKey))
            {
                ShowTriggerKeyConflict(TriggerKeyComboBox, _controller.TriggerKey);
                return;
            }

            TriggerKeyValidationText.Visibility = Visibility.Collapsed;
            _controller.TriggerKey = triggerKey;
            SaveSettings();
        }
    }

    /// <summary>
    /// Mirrors the overlay trigger check with the roles swapped. The overlay key is tested for
    /// overlap against the new magnifier key.
    /// </summary>
    private void MagnifierTriggerKeyComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        if (!_isInitialized || MagnifierTriggerKeyComboBox.SelectedItem is not ComboBoxItem selectedItem)
        {
            return;
        }

        if (Enum.TryParse(selectedItem.Tag as string, out TriggerKey triggerKey))
        {
            if (_controller.TriggerKey.Overlaps(triggerKey))
            {
                ShowTriggerKeyConflict(MagnifierTriggerKeyComboBox, _controller.MagnifierTriggerKey);
                return;
            }

            TriggerKeyValidationText.Visibility = Visibility.Collapsed;
            _controller.MagnifierTriggerKey = triggerKey;
            SaveSettings();
        }
    }

    /// <summary>
    /// Reselects the previous key with the flag cleared, so the selection change it causes does not
    /// run validation again. The message stays visible until a later valid choice collapses it.
    /// </summary>
    private void ShowTriggerKeyConflict(System.Windows.Controls.ComboBox combo, TriggerKey previous)
    {
        _isInitialized = false;
        SelectTriggerKeyItem(combo, previous);
        _isInitialized = true;

        TriggerKeyValidationText.Text = "2つの機能で同時に成立するキーは設定できません。";
        TriggerKeyValidationText.Visibility = Visibility.Visible;
    }

    private void MagnifierZoomSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        // Nothing is saved here. OnMagnifierZoomChanged saves whenever the controller raises its
        // zoom event.
        _controller.SetMagnifierZoom(MagnifierZoomSlider.Value);
    }

    private void HoleDisplayMode_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        // Both radio buttons share this handler, so the sender identifies the mode: peeling is on
        // only for WindowPeelingModeRadioButton.
        _controller.SetWindowPeelingEnabled(sender == WindowPeelingModeRadioButton);
        SaveSettings();
    }

    /// <summary>
    /// Clears the flag while moving the slider, so the slider's handler does not call
    /// SetMagnifierZoom again and loop back here.
    /// </summary>
    private void OnMagnifierZoomChanged(double zoom)
    {
        _isInitialized = false;
        MagnifierZoomSlider.Value = zoom;
        _isInitialized = true;
        UpdateValueTexts();
        SaveSettings();
    }

    private void AutoStartCheckBox_Changed(object sender, RoutedEventArgs e)
    {
        if (!_isInitialized)
        {
            return;
        }

        var enabled = AutoStartCheckBox.IsChecked == true;
        try
        {
            if (enabled)
            {
                StartupShortcutService.Enable();
            }
            else
            {
                StartupShortcutService.Disable();
            }
        }
        catch (Exception ex) when (
            ex is InvalidOperationException or
            System.IO.IOException or
            System.Runtime.InteropServices.COMException)
        {
            // Reverts the checkbox with the flag cleared, so the revert doesn't call Enable or
            // Disable again.
            _isInitialized = false;
            AutoStartCheckBox.IsChecked = !enabled;
            _isInitialized = true;

            MessageBox.Show(
                this,
                "自動起動の設定に失敗しました。\n" + ex.Message,
                "CtrlScope",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void ApplyAppearanceFromControls()
    {
        var appearance = new OverlayAppearance(
            RadiusSlider.Value,
            BorderThicknessSlider.Value,
            _borderColor,
            BorderOpacitySlider.Value / 100.0);

        _controller.ApplyAppearance(appearance);
        SaveSettings();
    }

    private void SaveSettings()
    {
        // The snapshot is built from the controller's current values, not from the controls, so it
        // saves what the controller actually applied.
        var settings = AppSettings.FromAppearance(
            _controller.Appearance,
            _controller.TriggerKey,
            _controller.MagnifierTriggerKey,
            _controller.MagnifierZoom,
            _controller.WindowPeelingEnabled);
        _settingsService.RequestSave(settings);
    }

    private void UpdateValueTexts()
    {
        // The cast truncates, so a radius of 12.7 is shown as "12px".
        RadiusValueText.Text = $"{(int)RadiusSlider.Value}px";
        BorderThicknessValueText.Text = $"{(int)BorderThicknessSlider.Value}px";
        BorderOpacityValueText.Text = $"{(int)BorderOpacitySlider.Value}%";
        // Two decimals, so a zoom of 2.5 shows as "2.50".
        MagnifierZoomValueText.Text = $"{MagnifierZoomSlider.Value:F2} 倍";
    }

    /// <summary>
    /// Matches an item's Tag string to the enum name. If no item matches, the current selection is
    /// left unchanged.
    /// </summary>
    private static void SelectTriggerKeyItem(System.Windows.Controls.ComboBox combo, TriggerKey triggerKey)
    {
        foreach (var item in combo.Items)
        {
            if (item is ComboBoxItem comboBoxItem && comboBoxItem.Tag as string == triggerKey.ToString())
            {
                combo.SelectedItem = comboBoxItem;
                return;
            }
        }
    }
}
