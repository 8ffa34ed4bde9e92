/*
 * Tests of the dashboard host over a WebView adapter double: navigation held to its dashboard,
 * load and process failures, popups, downloads through the save dialog, and denied permissions.
 */
using AgentDashboard.Dashboards.Hosting;
using AgentDashboard.Dashboards.Navigation;
using AgentDashboard.Dashboards.Popups;
using AgentDashboard.WebView;
using Microsoft.Web.WebView2.Core;

namespace AgentDashboard.Tests;

/// <summary>
/// Each test gets a new host over a fresh adapter double and save dialog, with the service origin
/// fixed and t1 as the tenant.
/// </summary>
public sealed class DashboardHostTests
{
    /// <summary>
    /// The adapter double records navigations and lets a test raise each WebView event; handlers
    /// run inside the Raise call, so results can be read right after it.
    /// </summary>
    private readonly FakeWebViewAdapter _adapter = new();
    private readonly FakeSaveFileDialog _dialog = new();
    private readonly DashboardHost _host;

    public DashboardHostTests()
    {
        // The validator's tenant function returns t1 every time, so every built route carries
        // tenant=t1.
        _host = new DashboardHost(
            new NullEnvironmentProvider(),
            _adapter,
            new DashboardNavigationValidator(new Uri("https://svc.test"), () => "t1"),
            new RecordingDiagnostics(),
            _dialog);
    }

    [Fact]
    public async Task ShowsItsDashboardAndCancelsNavigationOffIt()
    {
        await _host.ShowDashboardAsync(new DashboardNavigationRequest(7));

        // A regular dashboard is shown by exactly one navigation to its route with the tenant
        // query.
        Uri target = Assert.Single(_adapter.Navigated);
        Assert.Equal("https://svc.test/dashboards/7?tenant=t1", target.AbsoluteUri);
        // The dashboard's own route is not cancelled; another dashboard id or another host is
        // cancelled.
        Assert.False(_adapter.RaiseNavigationStarting(target.AbsoluteUri));
        Assert.True(_adapter.RaiseNavigationStarting("https://svc.test/dashboards/8"));
        Assert.True(_adapter.RaiseNavigationStarting("https://other.test/dashboards/7"));

        // A successful completion sets Ready and lets WaitUntilReadyAsync finish.
        _adapter.RaiseNavigationCompleted(isSuccess: true);
        await _host.WaitUntilReadyAsync();
        Assert.Equal(DashboardHostState.Ready, _host.State);
    }

    [Fact]
    public async Task LoadAndProcessFailuresAreRaisedButACancelledLoadIsNot()
    {
        var failures = new List<DashboardHostFailureEventArgs>();
        _host.FailureOccurred += (_, args) => failures.Add(args);
        await _host.ShowDashboardAsync(new DashboardNavigationRequest(7));
        // Raises the starting event for the navigated route, as WebView would, before its
        // completion.
        _adapter.RaiseNavigationStarting(_adapter.Source.AbsoluteUri);

        _adapter.RaiseNavigationCompleted(isSuccess: false);

        // A failed load makes the ready wait throw and sets Failed; one failure event is raised,
        // and its diagnostic event and user message share a correlation ID.
        await Assert.ThrowsAsync<InvalidOperationException>(() => _host.WaitUntilReadyAsync());
        Assert.Equal(DashboardHostState.Failed, _host.State);
        DashboardHostFailureEventArgs failure = Assert.Single(failures);
        Assert.Equal(failure.DiagnosticEvent.CorrelationId, failure.UserMessage.CorrelationId);

        // A cancelled completion raises no failure event, but a process failure raises another one
        // even after the host has failed.
        _adapter.RaiseNavigationCompleted(isSuccess: false, isCancelled: true);
        Assert.Single(failures);
        _adapter.RaiseProcessFailed();
        Assert.Equal(2, failures.Count);
    }

    [Fact]
    public async Task TheSupersededNavigationsCancelledCompletionLeavesTheNewRequestLoading()
    {
        await _host.ShowDashboardAsync(new DashboardNavigationRequest(7));
        // Each navigation gets its own id, so a completion can be matched to the navigation it
        // belongs to.
        _adapter.RaiseNavigationStarting(_adapter.Source.AbsoluteUri, navigationId: 1);
        await _host.ShowDashboardAsync(new DashboardNavigationRequest(8));
        _adapter.RaiseNavigationStarting(_adapter.Source.AbsoluteUri, navigationId: 2);

        // The cancelled completion of the superseded navigation 1 is ignored: the host stays
        // Loading until navigation 2 succeeds.
        _adapter.RaiseNavigationCompleted(isSuccess: false, isCancelled: true, navigationId: 1);
        Assert.Equal(DashboardHostState.Loading, _host.State);
        _adapter.RaiseNavigationCompleted(isSuccess: true, navigationId: 2);
        await _host.WaitUntilReadyAsync();
    }

    [Fact]
    public async Task PopupsAreDroppedExceptTrustedDownloadsAndPermissionsDenied()
    {
        // Initialization alone is enough for the host to handle popups, downloads and permissions;
        // no dashboard is shown in these tests.
        await _host.InitializeAsync();

        // Three popups: a file on another host, a file on the service, and another dashboard
        // route.
        DashboardNewWindowRequestedEventArgs untrusted = _adapter.RaiseNewWindowRequested("https://other.test/file.pdf");
        DashboardNewWindowRequestedEventArgs download = _adapter.RaiseNewWindowRequested("https://svc.test/files/report.pdf");
        DashboardNewWindowRequestedEventArgs dashboard = _adapter.RaiseNewWindowRequested("https://svc.test/dashboards/8");

        // Every popup is marked handled, so no new window opens; only the service file is loaded
        // into the existing WebView, and the other two are dropped.
        Assert.All([untrusted, download, dashboard], args => Assert.True(args.Handled));
        Assert.Equal([false, true, false], new[] { untrusted, download, dashboard }.Select(args => args.UseExistingWebView));

        // The permission request raised with default arguments is denied.
        Assert.True(_adapter.RaisePermissionRequested());
    }

    [Fact]
    public async Task DownloadsGoThroughTheSaveDialogAndUntrustedOnesAreCancelled()
    {
        await _host.InitializeAsync();

        // A download from another host is cancelled and its deferral completed without asking the
        // user.
        DownloadProbe untrusted = _adapter.RaiseDownloadStarting("https://other.test/report.pdf", "report.pdf");
        Assert.True(untrusted.Cancel);
        Assert.True(untrusted.Deferral.Completed);
        Assert.Empty(_dialog.Requests);

        _dialog.Result = "report.pdf";
        // The suggested value is a content-disposition header whose filename has a folder part and
        // no extension; the dialog is offered report.pdf and .pdf, so the folder is dropped and
        // the extension comes from the MIME type.
        DownloadProbe trusted = _adapter.RaiseDownloadStarting(
            "https://svc.test/files/1", "attachment; filename=\"q1/report\"; size=5", "application/pdf");
        Assert.Equal(("report.pdf", ".pdf"), Assert.Single(_dialog.Requests));
        // The chosen name is written back as a full path, the download goes ahead and the deferral
        // is completed.
        Assert.Equal(Path.GetFullPath("report.pdf"), trusted.ResultFilePath);
        Assert.False(trusted.Cancel);
        Assert.True(trusted.Deferral.Completed);

        _dialog.Result = null;
        // A dismissed dialog, shown as a null result, cancels the download; here there is also no
        // suggested name.
        Assert.True(_adapter.RaiseDownloadStarting("https://svc.test/files/2", null).Cancel);
    }

    [Fact]
    public async Task TheSharedEnvironmentIsCreatedOnceInTheAppsOwnFolder()
    {
        // The factory records each user data folder it is asked for and returns a null
        // environment.
        var factory = new RecordingEnvironmentFactory();
        var provider = new SharedWebViewEnvironmentProvider(factory);

        // Two requests lead to a single creation, so the environment is made once and then reused.
        await provider.GetEnvironmentAsync();
        await provider.GetEnvironmentAsync();

        // The folder sits under the user's local application data folder, in a subfolder path
        // ending in WebView2.
        string folder = Assert.Single(factory.UserDataFolders);
        Assert.Equal(
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Elribex", "AgentDashboard", "WebView2"),
            folder);
    }

    private sealed class RecordingEnvironmentFactory : IWebViewEnvironmentFactory
    {
        public List<string> UserDataFolders { get; } = new();

        public Task<CoreWebView2Environment> CreateAsync(
            string? browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions? options)
        {
            UserDataFolders.Add(userDataFolder);
            return Task.FromResult<CoreWebView2Environment>(null!);
        }
    }

    /// <summary>
    /// Environment provider with an empty data folder and a null environment, which the adapter
    /// double's initialization ignores.
    /// </summary>
    private sealed class NullEnvironmentProvider : IWebViewEnvironmentProvider
    {
        public string UserDataFolder => string.Empty;

        public Task<CoreWebView2Environment> GetEnvironmentAsync() => Task.FromResult<CoreWebView2Environment>(null!);
    }

    /// <summary>
    /// Records every suggested name and extension and answers with the current Result, where null
    /// stands for a dismissed dialog.
    /// </summary>
    private sealed class FakeSaveFileDialog : ISaveFileDialogService
    {
        public List<(string, string)> Requests { get; } = new();
        public string? Result { get; set; }

        public Task<string?> ShowAsync(string suggestedFileName, string extension, CancellationToken cancellationToken = default)
        {
            Requests.Add((suggestedFileName, extension));
            return Task.FromResult(Result);
        }
    }

    /// <summary>
    /// Records whether Complete was called, so tests can check that the host released the download.
    /// </summary>
    private sealed class RecordingDeferral : IDashboardDeferral
    {
        public bool Completed { get; private set; }

        public void Complete() => Completed = true;
    }

    /// <summary>
    /// Collects what the host sets on a download through the callbacks wired into the event args.
    /// </summary>
    private sealed class DownloadProbe
    {
        public RecordingDeferral Deferral { get; } = new();
        public bool Cancel { get; set; }
        public string? ResultFilePath { get; set; }
    }

    private sealed class FakeWebViewAdapter : IDashboardWebViewAdapter
    {
        public event EventHandler<DashboardNavigationStartingEventArgs>? NavigationStarting;
        public event EventHandler<DashboardNavigationCompletedEventArgs>? NavigationCompleted;
        public event EventHandler<DashboardNewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<DashboardDownloadStartingEventArgs>? DownloadStarting;
        public event EventHandler<DashboardPermissionRequestedEventArgs>? PermissionRequested;
        public event EventHandler<DashboardWebViewProcessFailedEventArgs>? ProcessFailed;

        public List<Uri> Navigated { get; } = new();
        /// <summary>
        /// The last navigated URI; indexing an empty list throws, so this needs a prior Navigate.
        /// </summary>
        public Uri Source => Navigated[^1];

        public Task EnsureInitializedAsync(CoreWebView2Environment environment) => Task.CompletedTask;

        public void Navigate(Uri uri) => Navigated.Add(uri);

        public void Detach()
        {
        }

        /// <summary>
        /// Returns whether a handler cancelled the navigation.
        /// </summary>
        public bool RaiseNavigationStarting(string uriString, ulong navigationId = 0)
        {
            var args = new DashboardNavigationStartingEventArgs { UriString = uriString, NavigationId = navigationId };
            NavigationStarting?.Invoke(this, args);
            return args.Cancel;
        }

        public void RaiseNavigationCompleted(bool isSuccess, bool isCancelled = false, ulong navigationId = 0) =>
            NavigationCompleted?.Invoke(this, new DashboardNavigationCompletedEventArgs
            {
                IsSuccess = isSuccess, IsCancelled = isCancelled, NavigationId = navigationId
            });

        public DashboardNewWindowRequestedEventArgs RaiseNewWindowRequested(string uriString)
        {
            var args = new DashboardNewWindowRequestedEventArgs(uriString);
            NewWindowRequested?.Invoke(this, args);
            return args;
        }

        /// <summary>
        /// Returns whether a handler denied the request.
        /// </summary>
        public bool RaisePermissionRequested()
        {
            var args = new DashboardPermissionRequestedEventArgs();
            PermissionRequested?.Invoke(this, args);
            return args.Deny;
        }

        public void RaiseProcessFailed() => ProcessFailed?.Invoke(this, new DashboardWebViewProcessFailedEventArgs());

        /// <summary>
        /// Cancel and ResultFilePath callbacks write into the probe, and the deferral is the
        /// probe's, so the test reads the host's choices from the returned probe.
        /// </summary>
        public DownloadProbe RaiseDownloadStarting(string uriString, string? suggestedFileName, string mimeType = "")
        {
            var probe = new DownloadProbe();
            DownloadStarting?.Invoke(this, new DashboardDownloadStartingEventArgs(
                uriString, suggestedFileName, mimeType, null, probe.Deferral,
                value => probe.Cancel = value, _ => { }, value => probe.ResultFilePath = value));
            return probe;
        }
    }
}
