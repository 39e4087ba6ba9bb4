/*
 * A WPF settings dialog that reads the values stored in PluginConfig into its controls, lets the
 * user change them, and writes them back in one PluginConfig.Save call. Three combo boxes are
 * filled with small label/value option objects. The stored value is then found by its position in
 * those lists, and SaveButton_Click casts the selected item back to read the value. Checking "use
 * current view" disables the display style and hide-environment controls, but Save still reads and
 * stores their values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using DraraNex.Utils;

namespace DraraNex.UI
{
    public partial class SettingsWindow : Window
    {
        private List<DisplayStyleOption> _displayStyleOptions;
        private List<LogLevelOption> _logLevelOptions;
        private List<MaskColorModeOption> _maskColorModeOptions;

        /// <summary>
        /// InitializeOptions must run before LoadCurrentSettings, because LoadCurrentSettings
        /// searches the option lists and sets SelectedIndex on combo boxes whose ItemsSource must
        /// already be assigned.
        /// </summary>
        public SettingsWindow()
        {
            InitializeComponent();
            InitializeOptions();
            LoadCurrentSettings();
        }

        private void InitializeOptions()
        {
            _displayStyleOptions = new List<DisplayStyleOption>();
            // One entry per style, in the order GetAllDisplayStyles returns them, so list index i
            // is combo index i.
            foreach (var style in PluginConfig.GetAllDisplayStyles())
            {
                _displayStyleOptions.Add(new DisplayStyleOption
                {
                    DisplayName = PluginConfig.GetDisplayStyleName(style),
                    Value = style
                });
            }
            DisplayStyleComboBox.ItemsSource = _displayStyleOptions;

            // Only three levels are offered; Error and Info have no entry of their own and are
            // mapped onto these in LoadCurrentSettings.
            _logLevelOptions = new List<LogLevelOption>
            {
                new LogLevelOption { DisplayName = "Off", Value = PluginConfig.LogLevel.None },
                new LogLevelOption { DisplayName = "Standard", Value = PluginConfig.LogLevel.Warning },
                new LogLevelOption { DisplayName = "Verbose", Value = PluginConfig.LogLevel.Debug }
            };
            LogLevelComboBox.ItemsSource = _logLevelOptions;

            _maskColorModeOptions = new List<MaskColorModeOption>
            {
                new MaskColorModeOption { DisplayName = "Per Element (unique colors)", Value = PluginConfig.MaskColorMode.PerElement },
                new MaskColorModeOption { DisplayName = "Per Type (group same types)", Value = PluginConfig.MaskColorMode.PerType }
            };
            MaskColorModeComboBox.ItemsSource = _maskColorModeOptions;
        }

        private void LoadCurrentSettings()
        {
            // Use Current View checkbox
            UseCurrentViewCheckbox.IsChecked = PluginConfig.UseCurrentViewSettings;

            // Display style
            var currentStyle = PluginConfig.CurrentDisplayStyle;
            // If the stored style is not in the list, no index is set and the combo stays empty;
            // Save then falls back to CurrentDisplayStyle.
            for (int i = 0; i < _displayStyleOptions.Count; i++)
            {
                if (_displayStyleOptions[i].Value == currentStyle)
                {
                    DisplayStyleComboBox.SelectedIndex = i;
                    break;
                }
            }

            // Hide environment
            HideEnvironmentCheckbox.IsChecked = PluginConfig.HideEnvironmentObjects;

            // Log level - migrate old values to new ones
            var currentLogLevel = PluginConfig.CurrentLogLevel;
            // The indices are hard-coded to match the order of _logLevelOptions, so reorder both
            // together. Warning or Error maps to 1, Debug or Info maps to 2, and anything else,
            // None included, maps to 0. For example, a stored Error shows as Standard, and saving
            // then writes Warning.
            int logLevelIndex = 0; // Default to Off
            if (currentLogLevel == PluginConfig.LogLevel.Warning || currentLogLevel == PluginConfig.LogLevel.Error)
            {
                logLevelIndex = 1; // Standard
            }
            else if (currentLogLevel == PluginConfig.LogLevel.Debug || currentLogLevel == PluginConfig.LogLevel.Info)
            {
                logLevelIndex = 2; // Verbose
            }
            LogLevelComboBox.SelectedIndex = logLevelIndex;

            // Mask Color Mode
            var currentMaskColorMode = PluginConfig.CurrentMaskColorMode;
            for (int i = 0; i < _maskColorModeOptions.Count; i++)
            {
                if (_maskColorModeOptions[i].Value == currentMaskColorMode)
                {
                    MaskColorModeComboBox.SelectedIndex = i;
                    break;
                }
            }

            // Min mask size
            MinMaskSizeSlider.Value = PluginConfig.MinMaskSizePercent;
            // F2 shows two decimals, for example 0.5 becomes "0.50".
            MinMaskSizeValueText.Text = PluginConfig.MinMaskSizePercent.ToString("F2");

            UpdateDisplayStyleEnabled();
        }

        private void MinMaskSizeSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The guard covers the handler running before the text block field has been assigned,
            // for example while the XAML is still loading.
            if (MinMaskSizeValueText != null)
            {
                MinMaskSizeValueText.Text = e.NewValue.ToString("F2");
            }
        }

        private void UseCurrentViewCheckbox_Changed(object sender, RoutedEventArgs e)
        {
            UpdateDisplayStyleEnabled();
        }

        /// <summary>
        /// Shared by LoadCurrentSettings and the checkbox handler, so the enabled state matches the
        /// checkbox both on open and on every change. A null (indeterminate) check state counts as
        /// unchecked.
        /// </summary>
        private void UpdateDisplayStyleEnabled()
        {
            bool useCurrentView = UseCurrentViewCheckbox.IsChecked == true;
            DisplayStyleComboBox.IsEnabled = !useCurrentView;
            HideEnvironmentCheckbox.IsEnabled = !useCurrentView;

            // Visual feedback for disabled state
            DisplayStyleComboBox.Opacity = useCurrentView ? 0.5 : 1.0;
            HideEnvironmentCheckbox.Opacity = useCurrentView ? 0.5 : 1.0;
        }

        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // With no selection, the stored style is kept, while log level falls back to None
                // and mask color mode falls back to PerElement.
                var displayStyle = (DisplayStyleComboBox.SelectedItem as DisplayStyleOption)?.Value
                    ?? PluginConfig.CurrentDisplayStyle;

                var logLevel = (LogLevelComboBox.SelectedItem as LogLevelOption)?.Value
                    ?? PluginConfig.LogLevel.None;

                // A null check state counts as true here, whereas useCurrentView treats null as
                // false.
                bool hideEnv = HideEnvironmentCheckbox.IsChecked != false;
                bool useCurrentView = UseCurrentViewCheckbox.IsChecked == true;
                double minMaskSize = MinMaskSizeSlider.Value;
                var maskColorMode = (MaskColorModeComboBox.SelectedItem as MaskColorModeOption)?.Value
                    ?? PluginConfig.MaskColorMode.PerElement;

                PluginConfig.Save(displayStyle, hideEnv, useCurrentView, logLevel, minMaskSize, maskColorMode);

                // The log writes the mask size with one decimal, while the dialog displays it with
                // two.
                Logger.Info($"Settings saved: DisplayStyle={displayStyle}, HideEnv={hideEnv}, UseCurrentView={useCurrentView}, LogLevel={logLevel}, MinMaskSize={minMaskSize:F1}%, MaskColorMode={maskColorMode}");

                // Only reached if Save did not throw; on failure the dialog stays open and shows
                // the message, so the user can retry or cancel.
                DialogResult = true;
                Close();
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to save settings", ex);
                MessageBox.Show($"Failed to save settings: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }

        /// <summary>
        /// The log folder is the config folder itself. It is created first if it is missing, so
        /// Explorer is always started on an existing path.
        /// </summary>
        private void OpenLogFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string configFolder = PluginConfig.ConfigFolder;
                if (Directory.Exists(configFolder))
                {
                    System.Diagnostics.Process.Start("explorer.exe", configFolder);
                }
                else
                {
                    Directory.CreateDirectory(configFolder);
                    System.Diagnostics.Process.Start("explorer.exe", configFolder);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open log folder", ex);
                MessageBox.Show($"Failed to open log folder: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// These classes pair a label with an enum value; SaveButton_Click casts SelectedItem back
        /// to them to read Value.
        /// </summary>
        private class DisplayStyleOption
        {
            public string DisplayName { get; set; }
            public PluginConfig.ExportDisplayStyle Value { get; set; }
        }

        private class LogLevelOption
        {
            public string DisplayName { get; set; }
            public PluginConfig.LogLevel Value { get; set; }
        }

        private class MaskColorModeOption
        {
            public string DisplayName { get; set; }
            public PluginConfig.MaskColorMode Value { get; set; }
        }
    }
}
