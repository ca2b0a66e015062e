/*
 * Drives a four-step wizard whose only position is _currentStep; each transition sets it and calls
 * UpdateStepUi, which derives panels, step indicators and buttons from it. Detected Revit years
 * become checkboxes kept in the same order as _detectedYears, and the token box and those
 * checkboxes are revalidated on every change while on the settings step. Install and uninstall
 * both run the InstallationService on a worker task, stream its log lines into the progress panel
 * through the dispatcher, then move to the finish step to show success or error. Uninstall can
 * also be started from the first two steps, skipping settings.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using PelbeDex.Installer.Services;
using PelbeDex.Revit.Contracts;

namespace PelbeDex.Installer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// One service instance serves both install and uninstall; its LogMessage event is
        /// subscribed once, in the constructor.
        /// </summary>
        private readonly InstallationService _installService;
        /// <summary>
        /// Step index: 0 licence, 1 settings, 2 progress, 3 finish; no other value is ever
        /// assigned.
        /// </summary>
        private int _currentStep = 0;
        private List<string> _detectedYears = new List<string>();
        /// <summary>
        /// Parallel to _detectedYears by index: StartInstallation maps the i-th checked box back to
        /// the i-th year, so both lists must be rebuilt together.
        /// </summary>
        private readonly List<CheckBox> _yearCheckBoxes = new List<CheckBox>();

        public MainWindow()
        {
            InitializeComponent();
            _installService = new InstallationService();
            _installService.LogMessage += OnLogMessageReceived;

            // The licence must load before UpdateStepUi, because step 0 enables Next from the
            // acceptance checkbox, and the year checkboxes must exist before validation walks
            // them.
            LoadEulaText();
            InitializeRevitDetection();
            UpdateStepUi();
        }

        private void LoadEulaText()
        {
            try
            {
                EulaTextBox.Text = InstallationService.LoadInstallerEulaText();
                EulaAcceptCheckBox.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // On failure the acceptance box is unchecked and disabled, so Next stays disabled
                // on step 0 and installation cannot be reached, while uninstall stays available.
                EulaTextBox.Text = "Не удалось загрузить лицензионное соглашение из установочного пакета." + Environment.NewLine + Environment.NewLine + ex.Message;
                EulaAcceptCheckBox.IsChecked = false;
                EulaAcceptCheckBox.IsEnabled = false;
            }
        }

        private void InitializeRevitDetection()
        {
            _detectedYears = _installService.DetectRevitYears();
            RevitVersionsPanel.Children.Clear();
            _yearCheckBoxes.Clear();

            // Every detected year is offered pre-checked; with no years the panel stays empty and
            // settings validation can never pass.
            foreach (var year in _detectedYears)
            {
                var cb = new CheckBox
                {
                    Content = $"Autodesk Revit {year}",
                    IsChecked = true,
                    Margin = new Thickness(0, 0, 0, 8),
                    FontFamily = new FontFamily("Segoe UI"),
                    FontSize = 13
                };
                cb.Checked += YearCheckBox_CheckChanged;
                cb.Unchecked += YearCheckBox_CheckChanged;
                RevitVersionsPanel.Children.Add(cb);
                _yearCheckBoxes.Add(cb);
            }
        }

        private void UpdateStepUi()
        {
            GridEula.Visibility = _currentStep == 0 ? Visibility.Visible : Visibility.Collapsed;
            GridSettings.Visibility = _currentStep == 1 ? Visibility.Visible : Visibility.Collapsed;
            GridProgress.Visibility = _currentStep == 2 ? Visibility.Visible : Visibility.Collapsed;
            GridFinish.Visibility = _currentStep == 3 ? Visibility.Visible : Visibility.Collapsed;

            var activeBrush = new SolidColorBrush(Color.FromRgb(37, 99, 235));
            var completedBrush = new SolidColorBrush(Color.FromRgb(34, 197, 94));
            var inactiveBrush = new SolidColorBrush(Color.FromRgb(71, 85, 105));
            var textWhite = Brushes.White;
            var textMuted = new SolidColorBrush(Color.FromRgb(148, 163, 184));

            // Each dot is green once its step is passed, blue while current and slate before; e.g.
            // at step 2 the licence and settings dots are green, progress is blue and finish is
            // slate. The finish dot has no blue state and turns green directly at step 3.
            DotEula.Fill = _currentStep > 0 ? completedBrush : (_currentStep == 0 ? activeBrush : inactiveBrush);
            TextEula.Foreground = _currentStep == 0 ? textWhite : textMuted;
            TextEula.FontWeight = _currentStep == 0 ? FontWeights.SemiBold : FontWeights.Normal;

            DotSettings.Fill = _currentStep > 1 ? completedBrush : (_currentStep == 1 ? activeBrush : inactiveBrush);
            TextSettings.Foreground = _currentStep == 1 ? textWhite : textMuted;
            TextSettings.FontWeight = _currentStep == 1 ? FontWeights.SemiBold : FontWeights.Normal;

            DotProgress.Fill = _currentStep > 2 ? completedBrush : (_currentStep == 2 ? activeBrush : inactiveBrush);
            TextProgress.Foreground = _currentStep == 2 ? textWhite : textMuted;
            TextProgress.FontWeight = _currentStep == 2 ? FontWeights.SemiBold : FontWeights.Normal;

            DotFinish.Fill = _currentStep == 3 ? completedBrush : inactiveBrush;
            TextFinish.Foreground = _currentStep == 3 ? textWhite : textMuted;
            TextFinish.FontWeight = _currentStep == 3 ? FontWeights.SemiBold : FontWeights.Normal;

            // Back is offered only on the settings step; during progress and on the finish page
            // there is nothing to return to.
            BtnBack.Visibility = (_currentStep > 0 && _currentStep < 2) ? Visibility.Visible : Visibility.Collapsed;

            if (_currentStep == 0)
            {
                BtnNext.Visibility = Visibility.Visible;
                BtnUninstall.Visibility = Visibility.Visible;
                BtnNext.Content = "Далее";
                BtnNext.IsEnabled = EulaAcceptCheckBox.IsChecked == true;
                BtnCancel.Content = "Отмена";
                BtnCancel.Visibility = Visibility.Visible;
            }
            else if (_currentStep == 1)
            {
                BtnNext.Visibility = Visibility.Visible;
                BtnUninstall.Visibility = Visibility.Visible;
                BtnNext.Content = "Установить";
                // ValidateSettings also sets the error text, so entering this step immediately
                // shows the first problem found.
                BtnNext.IsEnabled = ValidateSettings();
                BtnCancel.Content = "Отмена";
                BtnCancel.Visibility = Visibility.Visible;
            }
            else if (_currentStep == 2)
            {
                // All buttons are hidden while work runs, so the wizard cannot be navigated or
                // closed through them until the finish step.
                BtnNext.Visibility = Visibility.Collapsed;
                BtnUninstall.Visibility = Visibility.Collapsed;
                BtnCancel.Visibility = Visibility.Collapsed;
            }
            else if (_currentStep == 3)
            {
                BtnNext.Visibility = Visibility.Collapsed;
                BtnUninstall.Visibility = Visibility.Collapsed;
                BtnCancel.Content = "Выход";
                BtnCancel.Visibility = Visibility.Visible;
                // On the finish page Cancel becomes the exit button and the default one, so Enter
                // closes the window.
                BtnCancel.IsDefault = true;
            }
        }

        private void BtnUninstall_Click(object sender, RoutedEventArgs e)
        {
            var result = MessageBox.Show(
                "Удалить PelbeDex Revit Add-in из текущего профиля Windows?",
                "Удаление PelbeDex",
                MessageBoxButton.OKCancel,
                MessageBoxImage.Warning);

            // Only OK proceeds; cancelling the first prompt leaves the wizard on its current step.
            if (result != MessageBoxResult.OK)
            {
                return;
            }

            var fullCleanup = MessageBox.Show(
                "Удалить также settings.json, логи, экспортированные файлы и кэш WebView2?\n\nЭто действие удалит пользовательские настройки и файлы экспорта PelbeDex для текущего Windows-профиля.",
                "Полное удаление PelbeDex",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning) == MessageBoxResult.Yes;

            // Uninstall jumps straight to the progress step from step 0 or 1, without needing the
            // licence or a token.
            _currentStep = 2;
            UpdateStepUi();
            StartUninstall(fullCleanup);
        }

        private bool ValidateSettings()
        {
            bool tokenValid = !string.IsNullOrWhiteSpace(TokenInputBox.Text);
            bool yearSelected = false;
            foreach (var cb in _yearCheckBoxes)
            {
                if (cb.IsChecked == true)
                {
                    yearSelected = true;
                    break;
                }
            }

            // Checks run in a fixed order and stop at the first failure, so only one message
            // shows: empty token, then token format, then no year. E.g. an unparsable token with
            // no year selected reports the format problem, not the missing year.
            if (!tokenValid)
            {
                ValidationErrorText.Text = "Токен не может быть пустым";
                ValidationErrorText.Visibility = Visibility.Visible;
                return false;
            }

            if (!RevitSystemAccessKey.TryNormalize(TokenInputBox.Text, out _))
            {
                ValidationErrorText.Text = "User Token должен быть UUID или начинаться с elteno_ai_";
                ValidationErrorText.Visibility = Visibility.Visible;
                return false;
            }

            if (!yearSelected)
            {
                ValidationErrorText.Text = "Выберите хотя бы одну версию Revit";
                ValidationErrorText.Visibility = Visibility.Visible;
                return false;
            }

            ValidationErrorText.Visibility = Visibility.Collapsed;
            return true;
        }

        private void OnLogMessageReceived(string message)
        {
            // Log events can come from the worker task running Install or Uninstall, and WPF
            // controls may only be touched on the UI thread, so the update is marshalled; Invoke
            // blocks the worker until the line is shown.
            Dispatcher.Invoke(() =>
            {
                InstallLogBox.AppendText(message + Environment.NewLine);
                InstallLogBox.ScrollToEnd();

                // Tagged lines show their text after the first ']' as the status, e.g. "[WARN]
                // disk low" becomes "disk low"; lines starting with "===" go only to the log and
                // leave the status unchanged.
                if (message.StartsWith("[WARN]") || message.StartsWith("[ERROR]"))
                {
                    StatusMessageText.Text = message.Substring(message.IndexOf(']') + 1).Trim();
                }
                else if (!message.StartsWith("==="))
                {
                    StatusMessageText.Text = message;
                }
            });
        }

        private void EulaAcceptCheckBox_CheckedChange(object sender, RoutedEventArgs e)
        {
            if (_currentStep == 0)
            {
                BtnNext.IsEnabled = EulaAcceptCheckBox.IsChecked == true;
            }
        }

        private void TokenInputBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Text and year changes revalidate only on the settings step, where Next means
            // Install.
            if (_currentStep == 1)
            {
                BtnNext.IsEnabled = ValidateSettings();
            }
        }

        private void YearCheckBox_CheckChanged(object sender, RoutedEventArgs e)
        {
            if (_currentStep == 1)
            {
                BtnNext.IsEnabled = ValidateSettings();
            }
        }

        private void BtnBack_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep > 0 && _currentStep < 2)
            {
                _currentStep--;
                UpdateStepUi();
            }
        }

        private void BtnNext_Click(object sender, RoutedEventArgs e)
        {
            if (_currentStep == 0)
            {
                _currentStep = 1;
                UpdateStepUi();
            }
            else if (_currentStep == 1)
            {
                // The step is switched and rendered before the work starts, so the progress panel
                // is visible while installation runs.
                _currentStep = 2;
                UpdateStepUi();
                StartInstallation();
            }
        }

        private void BtnCancel_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private async void StartInstallation()
        {
            // The token is trimmed before it reaches the service; years are gathered here on the
            // UI thread because checkbox state cannot be read from the worker.
            string token = TokenInputBox.Text.Trim();
            var selectedYears = new List<string>();
            for (int i = 0; i < _yearCheckBoxes.Count; i++)
            {
                if (_yearCheckBoxes[i].IsChecked == true)
                {
                    selectedYears.Add(_detectedYears[i]);
                }
            }

            InstallLogBox.Clear();
            ProgressTitleText.Text = "Установка плагина...";
            StatusMessageText.Text = "Подготовка к установке...";
            InstallationProgressBar.IsIndeterminate = true;

            bool installSuccess = false;
            string errorMsg = string.Empty;

            // The service runs off the UI thread so the window keeps repainting and receives log
            // lines; the captured flags are read only after the await, back on the UI thread.
            await Task.Run(() =>
            {
                try
                {
                    _installService.Install(token, selectedYears);
                    installSuccess = true;
                }
                catch (Exception ex)
                {
                    // A failed install triggers a partial uninstall as rollback; if that also
                    // throws, its message is appended to the original so both reach the error
                    // page.
                    errorMsg = ex.Message;
                    try
                    {
                        _installService.Uninstall(false);
                    }
                    catch (Exception rollbackEx)
                    {
                        errorMsg += Environment.NewLine + "Rollback failed: " + rollbackEx.Message;
                    }
                }
            });

            // The finish step is shown whether or not install succeeded; the layouts below choose
            // between success and error.
            _currentStep = 3;
            UpdateStepUi();

            if (installSuccess)
            {
                SuccessTitleText.Text = "Установка успешно завершена!";
                SuccessDescriptionText.Text = "PelbeDex Revit Add-in готов к использованию. Откройте Autodesk Revit и найдите вкладку 'PelbeDex' на ленте.";
                SuccessLayout.Visibility = Visibility.Visible;
                ErrorLayout.Visibility = Visibility.Collapsed;
            }
            else
            {
                ErrorMessageText.Text = errorMsg;
                SuccessLayout.Visibility = Visibility.Collapsed;
                ErrorLayout.Visibility = Visibility.Visible;
            }
        }

        private async void StartUninstall(bool fullCleanup)
        {
            InstallLogBox.Clear();
            ProgressTitleText.Text = "Удаление плагина...";
            StatusMessageText.Text = fullCleanup
                ? "Удаление плагина и всех пользовательских следов..."
                : "Удаление файлов плагина...";
            InstallationProgressBar.IsIndeterminate = true;

            // Stays null when Uninstall throws; the error page then shows the exception message
            // instead of a summary.
            InstallationService.UninstallResult? result = null;
            string errorMsg = string.Empty;

            await Task.Run(() =>
            {
                try
                {
                    result = _installService.Uninstall(fullCleanup);
                }
                catch (Exception ex)
                {
                    errorMsg = ex.Message;
                }
            });

            _currentStep = 3;
            UpdateStepUi();

            // A result with Succeeded false still goes to the error page, showing its Summary.
            if (result?.Succeeded == true)
            {
                SuccessTitleText.Text = "Удаление завершено";
                SuccessDescriptionText.Text = result.Summary;
                SuccessLayout.Visibility = Visibility.Visible;
                ErrorLayout.Visibility = Visibility.Collapsed;
            }
            else
            {
                ErrorMessageText.Text = result?.Summary ?? errorMsg;
                SuccessLayout.Visibility = Visibility.Collapsed;
                ErrorLayout.Visibility = Visibility.Visible;
            }
        }
    }
}
