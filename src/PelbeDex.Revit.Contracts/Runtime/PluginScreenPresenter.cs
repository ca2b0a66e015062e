/*
 * Turns a plugin state snapshot into the content of the screen the pane shows: the screen kind,
 * title, message, button captions, an optional link and an optional text-box label. Present
 * switches on the snapshot's state and either builds the content inline or hands it to a small
 * helper. The two backend-failure states share one helper, and the connecting helper also reads
 * the snapshot's key-rejection count. PluginScreenContent has an internal constructor, so outside
 * code gets instances only through Present. Ready and any state not listed throw instead of
 * returning content.
 */
using System;
using System.Globalization;

namespace PelbeDex.Revit.Contracts.Runtime;

/// <summary>
/// The presentation of a <see cref="PluginState"/> for the user: which screen to show, its copy,
/// and the controls it offers.
/// </summary>
public sealed record PluginScreenContent
{
    /// <summary>
    /// Only the screen, state, title and message are always set. Optional texts stay null when a
    /// screen lacks that control, and HasInput follows from InputLabel alone.
    /// </summary>
    internal PluginScreenContent(
        PluginScreen screen,
        PluginState state,
        string title,
        string message,
        string? primaryActionText,
        string? secondaryActionText = null,
        string? secondaryActionUrl = null,
        string? inputLabel = null)
    {
        Screen = screen;
        State = state;
        Title = title;
        Message = message;
        PrimaryActionText = primaryActionText;
        SecondaryActionText = secondaryActionText;
        SecondaryActionUrl = secondaryActionUrl;
        InputLabel = inputLabel;
    }

    public PluginScreen Screen { get; }

    public PluginState State { get; }

    public string Title { get; }

    public string Message { get; }

    public string? PrimaryActionText { get; }

    public string? SecondaryActionText { get; }

    public string? SecondaryActionUrl { get; }

    public string? InputLabel { get; }

    /// <summary>True when the screen also shows a text box (the access key).</summary>
    public bool HasInput => InputLabel is not null;

    /// <summary>
    /// Whether a "details" block is shown. Kept false for now: the <see cref="Message"/> is already
    /// worded for a user.
    /// </summary>
    public bool ShowsDetail => false;
}

/// <summary>
/// Builds the localized copy for each screen. The copy is in Russian and lives in this one place.
/// </summary>
public static class PluginScreenPresenter
{
    /// <summary>
    /// Target of the secondary button on both access-key screens.
    /// </summary>
    public const string AccessKeyUrl = "https://elteno.ru";
    /// <summary>
    /// Linked from the WebView2 screen's download button.
    /// </summary>
    public const string WebView2RuntimeDownloadUrl = "https://developer.microsoft.com/microsoft-edge/webview2/";

    /// <summary>
    /// A null snapshot throws ArgumentNullException before the state is read.
    /// </summary>
    public static PluginScreenContent Present(PluginStateSnapshot snapshot)
    {
        if (snapshot is null)
        {
            throw new ArgumentNullException(nameof(snapshot));
        }

        // The two backend failures share the ServiceUnavailable screen and differ only in title
        // and message. The WebView2 and settings screens share LocalActionNeeded, and only the
        // WebView2 one adds a link. Ready, or a state added to the enum but not listed here,
        // throws ArgumentOutOfRangeException, so callers must handle readiness before calling.
        return snapshot.State switch
        {
            PluginState.Connecting => Connecting(snapshot),
            PluginState.NeedsConsent => NeedsConsent(snapshot),
            PluginState.KeyRejected => KeyRejected(snapshot),
            PluginState.BackendUnreachable => ServiceUnavailable(
                snapshot,
                "Сервис недоступен",
                "Сервис PelbeDex не отвечает. Подключение продолжается автоматически — обычно это временно и проходит само."),
            PluginState.BackendUnhealthy => ServiceUnavailable(
                snapshot,
                "Ошибка на стороне сервиса",
                "Сервис PelbeDex сообщил об ошибке. Ваш ключ доступа здесь ни при чём — подключение продолжается автоматически."),
            PluginState.WebViewUnavailable => new PluginScreenContent(
                PluginScreen.LocalActionNeeded,
                snapshot.State,
                "Нужен компонент WebView2",
                "Для чата требуется Microsoft Edge WebView2 Runtime. Установите его, затем нажмите «Проверить снова» — перезапускать Revit не нужно.",
                primaryActionText: "Проверить снова",
                secondaryActionText: "Скачать WebView2",
                secondaryActionUrl: WebView2RuntimeDownloadUrl),
            PluginState.SettingsCorrupt => new PluginScreenContent(
                PluginScreen.LocalActionNeeded,
                snapshot.State,
                "Не удалось прочитать настройки",
                "Файл настроек PelbeDex повреждён или недоступен. Сбросьте его к значениям по умолчанию — прежний файл будет сохранён рядом.",
                primaryActionText: "Сбросить настройки"),
            PluginState.Ready => throw new ArgumentOutOfRangeException(
                nameof(snapshot),
                snapshot.State,
                "Ready has no state screen; the pane shows the chat surface instead."),
            _ => throw new ArgumentOutOfRangeException(
                nameof(snapshot),
                snapshot.State,
                "Unhandled plugin state. Every state must map to a screen, otherwise the pane renders nothing and the user is stuck with no way out.")
        };
    }

    /// <summary>
    /// The attempt counter appears only after at least one key rejection. For example, with 2
    /// rejections so far the message gains attempt 3 of RegistrationRetryPolicy.MaxKeyRejections,
    /// since the count is shown plus one.
    /// </summary>
    private static PluginScreenContent Connecting(PluginStateSnapshot snapshot)
    {
        var message = "Подключаемся к сервису PelbeDex…";
        if (snapshot.ConsecutiveKeyRejections > 0)
        {
            // Invariant culture keeps both numbers formatted the same under any system locale.
            message += string.Format(
                CultureInfo.InvariantCulture,
                " Попытка {0} из {1}.",
                snapshot.ConsecutiveKeyRejections + 1,
                RegistrationRetryPolicy.MaxKeyRejections);
        }

        // A null primary text means the connecting screen offers no button.
        return new PluginScreenContent(PluginScreen.Connecting, snapshot.State, "Подключение", message, null);
    }

    /// <summary>
    /// Consent and key rejection share the AccessKeyNeeded kind and the same get-key link. The
    /// consent screen has no input field, so its primary button starts setup instead of submitting
    /// a key.
    /// </summary>
    private static PluginScreenContent NeedsConsent(PluginStateSnapshot snapshot) => new(
        PluginScreen.AccessKeyNeeded,
        snapshot.State,
        "Нужен ключ доступа",
        "Примите лицензионное соглашение и введите ключ доступа, чтобы начать работу. Ключ выдаётся на сайте elteno.ru.",
        primaryActionText: "Начать настройку",
        secondaryActionText: "Получить ключ",
        secondaryActionUrl: AccessKeyUrl);

    /// <summary>
    /// This is the only screen given an input label, so HasInput is true here and false on every
    /// other screen.
    /// </summary>
    private static PluginScreenContent KeyRejected(PluginStateSnapshot snapshot) => new(
        PluginScreen.AccessKeyNeeded,
        snapshot.State,
        "Ключ доступа не принят",
        "Сервер не принял этот ключ. Проверьте, что он скопирован целиком, или получите новый на сайте elteno.ru.",
        primaryActionText: "Подключиться",
        secondaryActionText: "Получить ключ",
        secondaryActionUrl: AccessKeyUrl,
        inputLabel: "Ключ доступа (UUID или токен, начинающийся с elteno_ai_):");

    /// <summary>
    /// Both service screens share one shape and one control: a plain button that runs an immediate
    /// attempt.
    /// </summary>
    private static PluginScreenContent ServiceUnavailable(PluginStateSnapshot snapshot, string title, string message) => new(
        PluginScreen.ServiceUnavailable,
        snapshot.State,
        title,
        message,
        primaryActionText: "Повторить сейчас");
}
