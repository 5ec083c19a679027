/*
 * Starts the tray-resident overlay app. It allows one running instance per session through a named
 * mutex, then asks TrialManager to check the trial. Only an active, valid trial goes on to
 * StartApplication, which builds the settings, overlay controller, main window and tray icon.
 * Every failure path shows a message box and goes through RequestExit. OnExit then releases
 * whatever startup managed to create.
 */
using System.Diagnostics;
using System.Windows;
using CtrlScope.Services;
using CtrlScope.Views;
using TrialGuard;

namespace CtrlScope;

public partial class App : Application
{
    public const string PurchaseUrl = "https://store.example/items/1234567";

    public static bool IsExiting { get; private set; }
    /// <summary>
    /// Stays -1 until a valid active trial result sets it, so -1 means no remaining-day count is
    /// known.
    /// </summary>
    public static int TrialRemainingDays { get; private set; } = -1;

    private OverlayController? _overlayController;
    private SettingsService? _settingsService;
    private TrayIconService? _trayIconService;
    private MainWindow? _mainWindow;
    private Mutex? _instanceMutex;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // firstInstance is false when a process in the same session already created this mutex;
        // that instance keeps running and this one exits before any trial check.
        _instanceMutex = new Mutex(false, @"Local\CtrlScope", out bool firstInstance);
        if (!firstInstance)
        {
            RequestExit();
            return;
        }

        var config = new TrialConfig
        {
            AppName = "CtrlScope",
            SupabaseUrl = "https://YOUR_PROJECT_REF.supabase.co",
            SupabaseAnonKey = "YOUR_SUPABASE_ANON_KEY",
            TrialDays = 5,
        };

        TrialResult trialResult;
        try
        {
            // ArgumentException is caught apart from other failures so a bad configuration shows
            // its own message, including the exception text, instead of the generic authentication
            // error.
            trialResult = await TrialManager.CheckAsync(config);
        }
        catch (ArgumentException ex)
        {
            MessageBox.Show(
                "試用期間の認証設定が不正です。\n" + ex.Message,
                "CtrlScope 認証設定エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            RequestExit();
            return;
        }
        catch (Exception)
        {
            MessageBox.Show(
                "試用期間の認証に失敗しました。インストール内容とインターネット接続を確認してください。",
                "CtrlScope 認証エラー",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
            RequestExit();
            return;
        }

        // Only Active with IsValid true reaches StartApplication; Active with IsValid false falls
        // into default, and every other status shows a dialog and exits.
        switch (trialResult.Status)
        {
            case TrialStatus.Active when trialResult.IsValid:
                TrialRemainingDays = trialResult.RemainingDays;
                if (trialResult.RemainingDays <= config.TrialDays)
                {
                    MessageBox.Show(
                        $"【Trial】使用期限まで残り {TrialRemainingDays} 日です。",
                        "CtrlScope Trial",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }

                break;

            case TrialStatus.Expired:
                new TrialExpiredWindow(trialResult.Message).ShowDialog();
                RequestExit();
                return;

            case TrialStatus.NetworkError:
                MessageBox.Show(
                    "試用期間を確認できませんでした。インターネット接続を確認して再起動してください。",
                    "CtrlScope ネットワークエラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                RequestExit();
                return;

            default:
                MessageBox.Show(
                    "試用期間の認証結果が不正です。",
                    "CtrlScope 認証エラー",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
                RequestExit();
                return;
        }

        StartApplication();
    }

    /// <summary>
    /// Opens the URL through the shell so the default browser handles it; if launching throws, the
    /// URL is shown in a warning owned by the given window so the user can open it by hand.
    /// </summary>
    internal static void OpenPurchasePage(Window owner)
    {
        try
        {
            Process.Start(new ProcessStartInfo(PurchaseUrl)
            {
                UseShellExecute = true
            });
        }
        catch (Exception)
        {
            MessageBox.Show(owner,
                "購入ページを開けませんでした。ブラウザーで次の URL を開いてください。\n" + PurchaseUrl,
                "CtrlScope", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// Settings are loaded first because every overlay setter reads them, and the controller is
    /// started before MainWindow is built around it; the main window is created but not shown here.
    /// </summary>
    private void StartApplication()
    {
        _settingsService = new SettingsService();
        var settings = _settingsService.Load();

        var overlayWindow = new OverlayWindow();
        _overlayController = new OverlayController(overlayWindow);
        _overlayController.ApplyAppearance(settings.ToAppearance());
        _overlayController.TriggerKey = settings.TriggerKey;
        _overlayController.MagnifierTriggerKey = settings.MagnifierTriggerKey;
        _overlayController.SetMagnifierZoom(settings.MagnifierZoom);
        _overlayController.SetWindowPeelingEnabled(settings.WindowPeelingEnabled);
        _overlayController.Start();

        _mainWindow = new MainWindow(_overlayController, _settingsService);
        MainWindow = _mainWindow;

        _trayIconService = new TrayIconService();
        _trayIconService.ToggleMainWindowRequested += OnToggleMainWindowRequested;
        _trayIconService.ExitRequested += RequestExit;
        _overlayController.MagnifierUnavailable += OnMagnifierUnavailable;
        // A failure reason already recorded before the handler was attached is shown too, so a
        // failure raised before this subscription still produces a warning.
        if (_overlayController.MagnifierFailureReason is { } existingReason)
        {
            OnMagnifierUnavailable(existingReason);
        }

        if (_overlayController.IsDesktopUnavailable)
        {
            _trayIconService.ShowWarning("CtrlScope を利用できません",
                "デスクトップの情報を取得できませんでした。お使いの Windows では動作しない可能性があります。"
                + "詳細は診断ログ（" + DiagnosticsLog.FilePath + "）をご確認ください。");
        }
    }

    private void OnMagnifierUnavailable(string reason)
    {
        _trayIconService?.ShowWarning("CtrlScope 拡大鏡・背後表示を利用できません", reason);
    }

    private void OnToggleMainWindowRequested()
    {
        if (_mainWindow is null) return;

        if (_mainWindow.IsVisible)
        {
            _mainWindow.Hide();
        }
        else
        {
            _mainWindow.Show();
            _mainWindow.Activate();
        }
    }

    private void RequestExit()
    {
        IsExiting = true;
        Shutdown();
    }

    /// <summary>
    /// Settings are flushed before the overlay and tray resources are released; each field is
    /// null-checked because an early exit leaves it unset.
    /// </summary>
    protected override void OnExit(ExitEventArgs e)
    {
        _settingsService?.Flush();
        _overlayController?.Dispose();
        _trayIconService?.Dispose();
        _instanceMutex?.Dispose();
        base.OnExit(e);
    }
}
