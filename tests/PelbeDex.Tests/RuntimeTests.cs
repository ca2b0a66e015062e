/*
 * Tests the runtime helpers: building the chat URI, classifying registration failures, and the
 * retry policy with its key-rejection limit and backoff delays. It also covers mapping state
 * snapshots to screens and the version and navigation rules for the host. The policy tests drive
 * one RegistrationRetryPolicy through a sequence of calls, so the call order is part of what each
 * test checks.
 */
using PelbeDex.RemoteTools;
using PelbeDex.Revit.Contracts.Runtime;

namespace PelbeDex.Tests;

public sealed class BackendChatUriBuilderTests
{
    [Fact]
    public void Build_PointsAtAppWithQueryAndTokenInFragment()
    {
        // The base URL's path and query are dropped and the path becomes /app. backendBaseUrl
        // keeps only the scheme, host and port, percent-encoded. The space in the instance ID
        // becomes %20, and the token, with its slash encoded, goes in the fragment rather than the
        // query.
        var uri = BackendChatUriBuilder.Build(new Uri("https://ai.example:8443/api/v1?x=1"), "rev 1", "tok/en", 42);

        Assert.Equal("https://ai.example:8443/app", uri.GetLeftPart(UriPartial.Path));
        Assert.Equal("?host=revit&uiCacheBust=42&revitInstanceId=rev%201&backendBaseUrl=https%3A%2F%2Fai.example%3A8443", uri.Query);
        Assert.Equal("#chatSessionToken=tok%2Fen", uri.Fragment);
        // A whitespace-only instance ID is left out, just as null is.
        Assert.DoesNotContain("revitInstanceId", BackendChatUriBuilder.Build(new Uri("https://ai.example"), " ", "t", 1).Query);
    }

    [Fact]
    public void Build_RejectsRelativeBaseAndBlankToken()
    {
        Assert.Throws<ArgumentException>(() => BackendChatUriBuilder.Build(new Uri("/relative", UriKind.Relative), null, "t", 1));
        Assert.Throws<ArgumentException>(() => BackendChatUriBuilder.Build(new Uri("https://ai.example"), null, "  ", 1));
    }
}

public sealed class RegistrationTests
{
    /// <summary>
    /// The rows mean the following. With no server answer the result is BackendUnreachable whatever
    /// the message says. A coded account_inactive rejection inside a wrapper is a key problem.
    /// invalid_plugin_token means the backend is unhealthy. The uncoded text "Plugin registration
    /// rejected." counts as a key rejection, but only with that exact capitalization.
    /// </summary>
    [Theory]
    [InlineData(false, "registration_rejected:invalid_access_key x", PluginState.BackendUnreachable, null, false)]
    [InlineData(true, "Handler failed: registration_rejected:account_inactive Plugin registration rejected.", PluginState.KeyRejected, "account_inactive", true)]
    [InlineData(true, "registration_rejected:invalid_plugin_token Plugin registration rejected.", PluginState.BackendUnhealthy, "invalid_plugin_token", false)]
    [InlineData(true, "Error: Plugin registration rejected.", PluginState.KeyRejected, null, true)]
    [InlineData(true, "plugin registration rejected.", PluginState.BackendUnhealthy, null, false)]
    public void Classify_MapsOutcomeToState(bool serverAnswered, string? message, PluginState state, string? code, bool keyProblem)
    {
        Assert.Equal(
            new RegistrationFailureClassification(state, code, keyProblem),
            RegistrationFailureClassifier.Classify(serverAnswered, message));
    }

    private static readonly RegistrationFailureClassification KeyProblem = new(PluginState.KeyRejected, "invalid_access_key", true);

    [Fact]
    public void KeyRejections_StayConnectingUntilTheFifthStopsRetries()
    {
        var policy = new RegistrationRetryPolicy(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));

        // Each rejection before the limit keeps the state Connecting and raises the count by one,
        // so the count is 4 when this loop ends.
        for (var rejection = 1; rejection < RegistrationRetryPolicy.MaxKeyRejections; rejection++)
        {
            var snapshot = policy.RecordFailure(KeyProblem, "d");
            Assert.Equal(PluginState.Connecting, snapshot.State);
            Assert.Equal(rejection, snapshot.ConsecutiveKeyRejections);
            Assert.False(policy.AutomaticRetriesStopped);
        }

        // A backend failure reports its own state but leaves the key rejection count at 4. The
        // next rejection is therefore the fifth, which stops automatic retries and shows
        // KeyRejected.
        var unhealthy = policy.RecordFailure(new(PluginState.BackendUnhealthy, null, false), "down");
        var fifth = policy.RecordFailure(KeyProblem, "d");

        Assert.Equal(PluginState.BackendUnhealthy, unhealthy.State);
        Assert.Equal(4, unhealthy.ConsecutiveKeyRejections);
        Assert.Equal(PluginState.KeyRejected, fifth.State);
        Assert.Equal(5, fifth.ConsecutiveKeyRejections);
        Assert.True(policy.AutomaticRetriesStopped);

        // RetryNow clears the stop flag and the count, and returns to Connecting.
        Assert.Equal(PluginState.Connecting, policy.RetryNow().State);
        Assert.False(policy.AutomaticRetriesStopped);
        Assert.Equal(0, policy.ConsecutiveKeyRejections);
    }

    [Fact]
    public void Delays_DoubleToTheCap_RetryNowGoesAtOnce_SuccessResets()
    {
        var policy = new RegistrationRetryPolicy(TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(30));

        // Each ConsumeDelay returns the current delay and doubles the next one: 2, 4, 8, 16, then
        // 32, which is capped to 30 and stays there.
        var delays = Enumerable.Range(0, 6).Select(_ => policy.ConsumeDelay().TotalSeconds).ToArray();
        // After RetryNow the next delay is 0 so the attempt runs at once, and the delays then
        // start again from the initial 2 seconds.
        policy.RetryNow();
        var afterRetryNow = new[] { policy.ConsumeDelay().TotalSeconds, policy.ConsumeDelay().TotalSeconds };
        policy.ConsumeDelay();
        policy.RecordFailure(KeyProblem, "d");
        // Success returns a ready snapshot, clears the rejection count and puts the next delay
        // back to the initial 2 seconds.
        var ready = policy.RecordSuccess();

        Assert.Equal([2, 4, 8, 16, 30, 30], delays);
        Assert.Equal([0, 2], afterRetryNow);
        Assert.True(ready.IsReady);
        Assert.Equal(0, policy.ConsecutiveKeyRejections);
        Assert.Equal(TimeSpan.FromSeconds(2), policy.NextDelay);
    }
}

public sealed class PluginScreenPresenterTests
{
    [Fact]
    public void Present_GivesEachStateItsScreen()
    {
        // There is one snapshot for each non-ready state; KeyRejected(5) stands for the state
        // after retries have stopped.
        var screens = new[]
        {
            PluginStateSnapshot.Connecting(),
            PluginStateSnapshot.NeedsConsent(),
            PluginStateSnapshot.KeyRejected(5),
            PluginStateSnapshot.BackendUnreachable(),
            PluginStateSnapshot.BackendUnhealthy(),
            PluginStateSnapshot.WebViewUnavailable(),
            PluginStateSnapshot.SettingsCorrupt(),
        }.Select(PluginScreenPresenter.Present).ToArray();

        Assert.Equal(
            [PluginScreen.Connecting, PluginScreen.AccessKeyNeeded, PluginScreen.AccessKeyNeeded, PluginScreen.ServiceUnavailable,
             PluginScreen.ServiceUnavailable, PluginScreen.LocalActionNeeded, PluginScreen.LocalActionNeeded],
            screens.Select(screen => screen.Screen));
        // Only the KeyRejected screen takes input, unlike NeedsConsent, which shares its screen
        // kind.
        Assert.Equal([PluginState.KeyRejected], screens.Where(screen => screen.HasInput).Select(screen => screen.State));
        Assert.Null(screens[0].PrimaryActionText);
        Assert.Equal(PluginScreenPresenter.AccessKeyUrl, screens[1].SecondaryActionUrl);
        Assert.Equal(PluginScreenPresenter.WebView2RuntimeDownloadUrl, screens[5].SecondaryActionUrl);
        Assert.Equal("Повторить сейчас", screens[3].PrimaryActionText);
    }

    [Fact]
    public void Present_ShowsTheAttemptOnlyAfterARejection_AndRefusesReady()
    {
        Assert.Equal("Подключаемся к сервису PelbeDex…", PluginScreenPresenter.Present(PluginStateSnapshot.Connecting()).Message);
        // The attempt line appears only when there are rejections, and it shows one more than the
        // given count, so 2 becomes attempt 3 of 5.
        Assert.EndsWith("Попытка 3 из 5.", PluginScreenPresenter.Present(PluginStateSnapshot.Connecting(2)).Message);
        // Ready has no screen, so presenting it throws.
        Assert.Throws<ArgumentOutOfRangeException>(() => PluginScreenPresenter.Present(PluginStateSnapshot.Ready()));
    }
}

public sealed class HostPolicyTests
{
    [Fact]
    public void StartupPolicy_ByRevitVersion()
    {
        // In these rows explicit pane activation is needed for 2021, 2022 and 2024 but not for
        // 2020 or 2025, and a non-numeric version gives false.
        Assert.Equal(
            [false, true, true, true, false, false],
            new[] { "2020", "2021", "2022", "2024", "2025", "abc" }.Select(RevitStartupPolicy.RequiresExplicitPaneActivation));
        Assert.Equal(
            [true, true, false],
            new[] { "2021", "2022", "2023" }.Select(RevitStartupPolicy.RequiresModelessWindowChat));
        // Reuse needs both a version that uses the modeless window and a window that is already
        // open.
        Assert.True(RevitStartupPolicy.ShouldReuseExistingModelessWindow("2022", windowIsOpen: true));
        Assert.False(RevitStartupPolicy.ShouldReuseExistingModelessWindow("2022", windowIsOpen: false));
        Assert.False(RevitStartupPolicy.ShouldReuseExistingModelessWindow("2024", windowIsOpen: true));
    }

    [Fact]
    public void NavigationPolicy_CoalescesSameTokenAndIgnoresSupersededNavigations()
    {
        // Coalescing needs identical non-blank tokens, and the comparison is case-sensitive.
        Assert.True(WebViewNavigationPolicy.ShouldCoalesceReadyNavigation("tok", "tok"));
        Assert.False(WebViewNavigationPolicy.ShouldCoalesceReadyNavigation("TOK", "tok"));
        Assert.False(WebViewNavigationPolicy.ShouldCoalesceReadyNavigation(" ", " "));
        // A navigation counts as superseded when its number is below the latest; a latest of 0
        // supersedes nothing.
        Assert.True(WebViewNavigationPolicy.IsSupersededNavigation(3, 4));
        Assert.False(WebViewNavigationPolicy.IsSupersededNavigation(4, 4));
        Assert.False(WebViewNavigationPolicy.IsSupersededNavigation(3, 0));
    }
}
