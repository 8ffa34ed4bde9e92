/*
 * Tests startup. The bootstrapper runs over an appsettings.json written into a fresh temporary
 * directory. The service URL resolver reads a registry double, and the activation selector handles
 * command-line arguments. The bootstrap logger's retention and redaction are also checked. The
 * settings file and the log files share one directory per test, so the log search sees only this
 * run's output.
 */
using AgentDashboard.Bootstrap;
using AgentDashboard.Bootstrap.Activation;
using AgentDashboard.Bootstrap.Configuration;
using AgentDashboard.Bootstrap.Diagnostics;
using Microsoft.Win32;

namespace AgentDashboard.Tests;

public class BootstrapTests
{
    /// <summary>
    /// A new directory per test, since xUnit creates a new class instance for each test.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory().FullName;

    [Theory]
    [InlineData(null, null)]
    [InlineData("ftp://connect.example", null)]
    [InlineData("https://connect.example", "password=hunter2")]
    public void InvalidConfigurationFailsAndLogsTheRedactedRecord(string? serviceUrl, string? mode)
    {
        // The rows give a missing URL, a non-HTTPS scheme, and a valid URL with a mode value
        // carrying a secret fragment.
        WriteAppSettings(serviceUrl, mode);

        // The registry double returns null for both hives, so the URL comes only from the settings
        // file.
        var result = new AppBootstrapper(_directory, new ServiceUrlResolver(new RegistryDouble(null))).Run([]);

        Assert.Equal(BootstrapState.Failed, result.State);
        Assert.IsType<BootstrapValidationException>(result.Failure);
        // Exactly one bootstrap log must exist; it holds the configuration error code and the
        // failure's correlation ID, but not the secret value.
        var log = File.ReadAllText(Assert.Single(Directory.GetFiles(_directory, "bootstrap-*.log")));
        Assert.Contains("code=AGD-CFG-001", log);
        Assert.Contains($"correlation={result.FailureCorrelationId}", log);
        Assert.DoesNotContain("hunter2", log);
    }

    [Fact]
    public void RegistryOverrideReplacesTheConfiguredUrl()
    {
        WriteAppSettings("https://connect.example", null);

        // The registry value takes precedence over the valid configured URL, and because it is not
        // a URL, bootstrap fails.
        var result = new AppBootstrapper(_directory, new ServiceUrlResolver(new RegistryDouble("not a url"))).Run([]);

        Assert.Equal(BootstrapState.Failed, result.State);
    }

    [Fact]
    public void CurrentUserRegistryValueWinsOverLocalMachine()
    {
        // The current-user value is returned first; once it is only whitespace, the local-machine
        // value is used instead.
        var registry = new RegistryDouble("https://local-machine.example")
        {
            CurrentUserValue = "https://current-user.example"
        };

        Assert.Equal("https://current-user.example", new ServiceUrlResolver(registry).Resolve());
        registry.CurrentUserValue = " ";
        Assert.Equal("https://local-machine.example", new ServiceUrlResolver(registry).Resolve());
    }

    [Fact]
    public void ActivationSelectsMainWindowOrProtocolAndRejectsMalformedLinks()
    {
        Assert.Equal(StartupActivationKind.MainWindow, StartupActivationSelector.Select([]).Kind);
        // A sign-in callback link, a web URL and an unknown switch all fall back to the main
        // window, like no arguments.
        foreach (var argument in new[] { "elribex-agent-dashboard://oidc/callback?code=1", "https://tenant-a/id/4", "--minimized" })
        {
            Assert.Equal(StartupActivationKind.MainWindow, StartupActivationSelector.Select([argument]).Kind);
        }

        // A protocol activation needs the dashboard scheme, the tenant as host and a path of id
        // followed by a positive number.
        var request = StartupActivationSelector.Select(["agent-dashboard://tenant-a/id/42"]);
        Assert.Equal(StartupActivationKind.CustomProtocol, request.Kind);
        Assert.Equal("tenant-a", request.ProtocolActivation!.Tenant);
        Assert.Equal(42, request.ProtocolActivation.DashboardId);

        // A zero id, a segment other than id, or a query string makes Select throw FormatException
        // instead of falling back to the main window.
        foreach (var link in new[]
                 {
                     "agent-dashboard://tenant-a/id/0", "agent-dashboard://tenant-a/dashboard/4",
                     "agent-dashboard://tenant-a/id/4?x=1"
                 })
        {
            Assert.Throws<FormatException>(() => StartupActivationSelector.Select([link]));
        }
    }

    [Fact]
    public void LoggerKeepsThirtyOneDaysOfFiles()
    {
        var today = new DateTimeOffset(2026, 12, 18, 9, 30, 0, TimeSpan.Zero);
        // Relative to the fixed clock, the two dated bootstrap files are 31 and 30 days old; one
        // more has a four-digit stamp and one another prefix.
        foreach (var name in new[] { "bootstrap-20261117.log", "bootstrap-20261118.log", "bootstrap-2026.log", "other-20200101.log" })
        {
            File.WriteAllText(Path.Combine(_directory, name), "old");
        }

        // Minimum level Warning, so the Information record below is dropped.
        var logger = new BootstrapLogger(
            new BootstrapLoggingOptions { LogDirectory = _directory, MinimumLevel = BootstrapLogLevel.Warning },
            new FixedTimeProvider(today));
        logger.Log(BootstrapLogLevel.Information, "below the threshold");
        logger.Log(BootstrapLogLevel.Error, "request failed: Authorization: Bearer abc.def");

        // Only the 31-day-old bootstrap file is deleted; the 30-day file, the four-digit name and
        // the other prefix stay, and today's file is added.
        Assert.Equal(
            ["bootstrap-2026.log", "bootstrap-20261118.log", "bootstrap-20261218.log", "other-20200101.log"],
            Directory.GetFiles(_directory).Select(Path.GetFileName).Order().ToArray());
        var record = File.ReadAllText(Path.Combine(_directory, "bootstrap-20261218.log"));
        // A record starts with the timestamp and offset and the level in brackets, and the token
        // after Authorization: Bearer is replaced by [REDACTED].
        Assert.StartsWith("2026-12-18 09:30:00.000 +00:00 [Error] request failed: Authorization: Bearer [REDACTED]", record);
        Assert.DoesNotContain("threshold", record);
    }

    private void WriteAppSettings(string? serviceUrl, string? mode)
    {
        // Serialized as nested JSON objects; a null URL or mode is written as a JSON null.
        var settings = new Dictionary<string, object?>
        {
            ["ElribexConnectUrl"] = serviceUrl,
            ["Application"] = new Dictionary<string, string?> { ["Mode"] = mode },
            ["Logging"] = new Dictionary<string, string> { ["LogDirectory"] = _directory }
        };
        File.WriteAllText(Path.Combine(_directory, "appsettings.json"), System.Text.Json.JsonSerializer.Serialize(settings));
    }

    /// <summary>
    /// Returns CurrentUserValue for the current-user hive and the constructor value for any other
    /// hive, ignoring key path and value name.
    /// </summary>
    private sealed class RegistryDouble(string? localMachineValue) : IRegistryReader
    {
        public string? CurrentUserValue { get; set; }

        public object? GetValue(RegistryHive hive, string subKeyPath, string valueName) =>
            hive == RegistryHive.CurrentUser ? CurrentUserValue : localMachineValue;
    }

    /// <summary>
    /// Clock pinned to one instant with UTC as the local zone, so file names and record timestamps
    /// come from that instant.
    /// </summary>
    private sealed class FixedTimeProvider(DateTimeOffset now) : TimeProvider
    {
        public override DateTimeOffset GetUtcNow() => now;

        public override TimeZoneInfo LocalTimeZone => TimeZoneInfo.Utc;
    }
}
