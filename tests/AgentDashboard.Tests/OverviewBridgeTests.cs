/*
 * The overview page bridge as MainWindow drives it: page messages through the session, the window
 * manager sink and the result JSON, the settings request, and the faults the session and parser
 * must refuse.
 */
using AgentDashboard.Dashboards.Windowing;
using AgentDashboard.UserMode.OverviewBridge;
using AgentDashboard.UserMode.SettingsBridge;

namespace AgentDashboard.Tests;

public class OverviewBridgeTests
{
    /// <summary>
    /// The readiness policy's tenant provider returns "contoso" while this URL says "Contoso".
    /// ReadySession still completes, and the trusted theory row accepts "CONTOSO", so the tenant
    /// match ignores case.
    /// </summary>
    private const string Overview = "https://svc.example/agent-dashboards/app?tenant=Contoso";
    /// <summary>
    /// A lowercase hyphenated GUID; the parser theory shows that uppercase and unhyphenated forms
    /// of the same value are rejected.
    /// </summary>
    private const string RequestId = "0f8fad5b-d9cb-469f-a165-70867728950e";

    private static readonly DashboardRouteFactory Routes = new(new Uri("https://svc.example/base?x=1"));

    /// <summary>
    /// The id is inserted raw as a JSON number and the kind as a string, so callers can pass
    /// malformed values straight into the JSON.
    /// </summary>
    private static string OpenMessage(string kind = "agent", string id = "7") =>
        "{\"type\":\"dashboardOverviewOpenDashboard\",\"version\":1,\"requestId\":\"" + RequestId +
        "\",\"dashboardKind\":\"" + kind + "\",\"dashboardId\":" + id + "}";

    private static string SettingsMessage() =>
        "{\"type\":\"desktopSettingsOpenRequest\",\"version\":1,\"requestId\":\"" + RequestId + "\"}";

    /// <summary>
    /// Tests compare whole strings, so the property order and spacing of the session's JSON must
    /// match this text exactly.
    /// </summary>
    private static string Result(string type, string outcome) =>
        "{\"type\":\"" + type + "\",\"version\":1,\"requestId\":\"" + RequestId + "\",\"outcome\":\"" + outcome + "\"}";

    /// <summary>
    /// Starts navigation 1 and completes it successfully on the overview URL; the session only
    /// accepts page messages once this has happened.
    /// </summary>
    private static DashboardOverviewBridgeSession ReadySession()
    {
        var session = new DashboardOverviewBridgeSession(
            new DashboardOverviewBridgeHandler(new DashboardOverviewOpenRequestParser()),
            new DashboardOverviewReadinessPolicy(new Uri("https://svc.example"), () => "contoso"));
        session.BeginNavigation(1);
        Assert.True(session.CompleteNavigation(1, Overview, isSuccess: true, isCancelled: false));
        return session;
    }

    [Fact]
    public async Task OpenRequestOpensThenActivatesTheWindowAndAnswersThePage()
    {
        var session = ReadySession();
        var manager = new DashboardWindowManager(new FakeWindowControllerFactory(), new RecordingDiagnostics(), new RecordingUserMessages());
        var sink = new WindowManagerDashboardOpenCommandSink(manager);
        Assert.Equal("{\"type\":\"dashboardOverviewDesktopBridgeReady\",\"version\":1}", session.CreateReadyMessage());

        var answers = new List<string>();
        // The same request is sent twice: the first opens a window and answers "opened", the
        // second finds it open and answers "activated".
        for (var i = 0; i < 2; i++)
        {
            // Source and document are both the overview, and user mode is active, so no immediate
            // answer is given and the request must go to the sink.
            Assert.True(session.TryPrepareOpen(Overview, Overview, OpenMessage(), true, Routes, out var request, out var route, out var immediate));
            Assert.Null(immediate);
            Assert.Equal(new DashboardWindowKey(DashboardKind.Agent, 7), request!.WindowKey);
            Assert.Equal("https://svc.example/agent-dashboards/app/id/7", route!.ToString());
            // The generation is captured before awaiting the sink and checked after it, so an
            // answer can be dropped if the page navigated away during the await.
            var generation = session.Generation;
            var outcome = await sink.SubmitAsync(request, route);
            Assert.True(session.IsCurrentGeneration(generation));
            answers.Add(session.Complete(request, outcome, generation));
        }

        Assert.Equal([Result("dashboardOverviewOpenDashboardResult", "opened"), Result("dashboardOverviewOpenDashboardResult", "activated")], answers);
        // Two requests for the same key still leave one window in the snapshot.
        Assert.Equal(
            "{\"type\":\"dashboardOverviewOpenWindowsSnapshot\",\"version\":1,\"windows\":[{\"dashboardKind\":\"agent\",\"dashboardId\":7}]}",
            DashboardOverviewOpenWindowsSnapshotMessage.Create(manager.GetOpenWindowsSnapshot()));
        // Regular dashboards use /dashboards/{id}, unlike the agent route
        // /agent-dashboards/app/id/{id} checked above.
        Assert.Equal("https://svc.example/dashboards/3", Routes.Build(new DashboardWindowKey(DashboardKind.Regular, 3)).ToString());
    }

    [Fact]
    public void SettingsRequestIsPreparedAndAnswered()
    {
        var session = ReadySession();
        // The open-dashboard message is handed to the settings path first, to show that path
        // refuses it.
        Assert.Equal("{\"type\":\"desktopSettingsBridgeReady\",\"version\":1}", session.CreateSettingsReadyMessage());
        // The settings parser must leave open-dashboard messages to TryPrepareOpen.
        Assert.False(session.TryPrepareSettingsOpen(Overview, Overview, OpenMessage(), true, out _, out _));

        // A settings request in a ready session with user mode active is prepared with no
        // immediate answer and completed against the current generation.
        Assert.True(session.TryPrepareSettingsOpen(Overview, Overview, SettingsMessage(), true, out var request, out var immediate));
        Assert.Null(immediate);
        Assert.Equal(
            Result("desktopSettingsOpenResult", "opened"),
            session.CompleteSettings(request!, DesktopSettingsOpenOutcome.Opened, session.Generation));
    }

    /// <summary>
    /// Source and document must each pass. Refused: another host, http, a non-default port, user
    /// info, a dashboard subpath, the wrong tenant, no tenant, and a null source. An explicit :443,
    /// a trailing slash and an uppercase tenant are still accepted. A refused message gets no
    /// immediate answer, so the page hears nothing back.
    /// </summary>
    [Theory]
    [InlineData("https://evil.example/agent-dashboards/app?tenant=contoso", Overview, false)]
    [InlineData(Overview, "https://evil.example/agent-dashboards/app?tenant=contoso", false)]
    [InlineData("http://svc.example/agent-dashboards/app?tenant=contoso", Overview, false)]
    [InlineData("https://svc.example:8443/agent-dashboards/app?tenant=contoso", Overview, false)]
    [InlineData("https://user@svc.example/agent-dashboards/app?tenant=contoso", Overview, false)]
    [InlineData("https://svc.example/agent-dashboards/app/id/7?tenant=contoso", Overview, false)]
    [InlineData("https://svc.example/agent-dashboards/app?tenant=fabrikam", Overview, false)]
    [InlineData("https://svc.example/agent-dashboards/app", Overview, false)]
    [InlineData(null, Overview, false)]
    [InlineData("https://svc.example:443/agent-dashboards/app/?tenant=CONTOSO", Overview, true)]
    public void OnlyMessagesFromTheTrustedOverviewRouteAreConsidered(string? source, string document, bool trusted)
    {
        var session = ReadySession();
        Assert.Equal(trusted, session.TryPrepareOpen(source, document, OpenMessage(), true, Routes, out var request, out var route, out var immediate));
        Assert.Equal(trusted, request is not null && route is not null);
        Assert.Null(immediate);
        Assert.Equal(trusted, session.TryPrepareSettingsOpen(source, document, SettingsMessage(), true, out var settings, out immediate));
        Assert.Equal(trusted, settings is not null);
        Assert.Null(immediate);
    }

    [Fact]
    public void GenerationGoesStaleOnNavigationInvalidationAndDisposal()
    {
        var session = ReadySession();
        var generation = session.Generation;
        // Starting navigation 2 makes the earlier generation stale. Completion then fails for the
        // old id, a cancelled load, a failed load or a non-overview URL. Only a successful
        // overview load for id 2 succeeds.
        session.BeginNavigation(2);
        Assert.False(session.IsCurrentGeneration(generation));
        Assert.False(session.CompleteNavigation(1, Overview, true, false));
        Assert.False(session.CompleteNavigation(2, Overview, true, isCancelled: true));
        Assert.False(session.CompleteNavigation(2, Overview, isSuccess: false, false));
        Assert.False(session.CompleteNavigation(2, "https://svc.example/identity/login", true, false));
        Assert.True(session.CompleteNavigation(2, Overview, true, false));

        generation = session.Generation;
        Assert.True(session.IsCurrentGeneration(generation));
        // Invalidate makes the generation stale, and completing the same navigation id afterwards
        // is refused.
        session.Invalidate();
        Assert.False(session.IsCurrentGeneration(generation));
        Assert.False(session.CompleteNavigation(2, Overview, true, false));

        // After Dispose even a new navigation cannot complete, and the session is no longer ready.
        session.Dispose();
        session.BeginNavigation(3);
        Assert.False(session.CompleteNavigation(3, Overview, true, false));
        Assert.False(session.IsReady);
    }

    [Fact]
    public void RequestThatCannotBeServedNowIsRejectedAtOnce()
    {
        // The message is well formed, so TryPrepare returns true, but with user mode off no
        // request is produced; the page gets an immediate "rejected" instead.
        var session = ReadySession();
        var rejected = Result("dashboardOverviewOpenDashboardResult", "rejected");
        Assert.True(session.TryPrepareOpen(Overview, Overview, OpenMessage(), userModeActive: false, Routes, out var request, out var route, out var immediate));
        Assert.Equal(rejected, immediate);
        Assert.Null(request);
        Assert.Null(route);
        Assert.True(session.TryPrepareSettingsOpen(Overview, Overview, SettingsMessage(), userModeActive: false, out _, out immediate));
        Assert.Equal(Result("desktopSettingsOpenResult", "rejected"), immediate);

        // A navigation begun but not completed also means requests cannot be served, so both kinds
        // are rejected at once.
        session.BeginNavigation(2);
        Assert.True(session.TryPrepareOpen(Overview, Overview, OpenMessage(), true, Routes, out request, out _, out immediate));
        Assert.Equal(rejected, immediate);
        Assert.Null(request);
        Assert.True(session.TryPrepareSettingsOpen(Overview, Overview, SettingsMessage(), true, out _, out immediate));
        Assert.Equal(Result("desktopSettingsOpenResult", "rejected"), immediate);
    }

    [Fact]
    public void OversizedMessageIsIgnored()
    {
        var session = ReadySession();
        // Padding with MaximumMessageBytes spaces pushes the message over the limit whatever its
        // content. It is dropped with no immediate answer, unlike a rejection.
        var padded = OpenMessage() + new string(' ', DashboardOverviewBridgeContract.MaximumMessageBytes);
        Assert.False(session.TryPrepareOpen(Overview, Overview, padded, true, Routes, out _, out _, out var immediate));
        Assert.Null(immediate);
    }

    [Theory]
    [InlineData("\"dashboardOverviewOpenDashboardResult\"", "1", RequestId, "agent", "7", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "2", RequestId, "agent", "7", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1.0", RequestId, "agent", "7", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", RequestId, "agent", "7", ",\"extra\":1")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", "0F8FAD5B-D9CB-469F-A165-70867728950E", "agent", "7", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", "0f8fad5bd9cb469fa16570867728950e", "agent", "7", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", RequestId, "Agent", "7", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", RequestId, "popup", "7", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", RequestId, "agent", "0", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", RequestId, "agent", "-7", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", RequestId, "agent", "7.0", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", RequestId, "agent", "7e0", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", RequestId, "agent", "\"7\"", "")]
    [InlineData("\"dashboardOverviewOpenDashboard\"", "1", RequestId, "agent", "2147483648", "")]
    public void ParserRejectsAnyOtherShape(string type, string version, string requestId, string kind, string id, string extra)
    {
        // Each row breaks one part of an otherwise valid message. The breaks are: a result type,
        // version 2 or 1.0, an extra property, uppercase or unhyphenated request ids, a
        // capitalised or unknown kind, and an id that is zero or negative. An id written as 7.0,
        // 7e0 or a string also fails, as does 2147483648, one past int.MaxValue.
        var message = "{\"type\":" + type + ",\"version\":" + version + ",\"requestId\":\"" + requestId +
            "\",\"dashboardKind\":\"" + kind + "\",\"dashboardId\":" + id + extra + "}";
        Assert.False(new DashboardOverviewOpenRequestParser().TryParse(message, out var request));
        Assert.Null(request);
    }
}
