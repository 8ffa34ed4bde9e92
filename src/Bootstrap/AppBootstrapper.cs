/*
 * Runs application startup as a fixed sequence: build configuration from appsettings.json plus an
 * optional resolved service URL, swap in a logger shaped by that configuration, validate options,
 * build the service provider, then select a startup activation from the command-line arguments. A
 * local state value advances after each step and is passed to the failure diagnostic, so a logged
 * failure names the last stage that completed. Success returns everything built. Failure disposes
 * any provider, logs a diagnostic under a fresh correlation id and returns only the exception and
 * that id.
 */
using AgentDashboard.Bootstrap.Activation;
using AgentDashboard.Bootstrap.Composition;
using AgentDashboard.Bootstrap.Configuration;
using AgentDashboard.Bootstrap.Diagnostics;
using AgentDashboard.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace AgentDashboard.Bootstrap;

/// <summary>
/// Coordinates ordered startup.
/// </summary>
public sealed class AppBootstrapper
{
    private readonly string _basePath;
    private readonly ServiceUrlResolver _serviceUrlResolver;
    /// <summary>
    /// Kept apart from _logger so CreateLogger can still tell whether the caller supplied a logger
    /// after _logger has been replaced.
    /// </summary>
    private readonly BootstrapLogger? _loggerOverride;
    /// <summary>
    /// Starts as the override or a default logger and is replaced in Run once configuration exists,
    /// so a failure before that point is logged through the constructor's logger.
    /// </summary>
    private BootstrapLogger _logger;

    public AppBootstrapper(
        string basePath,
        ServiceUrlResolver serviceUrlResolver,
        BootstrapLogger? logger = null)
    {
        _basePath = basePath;
        _serviceUrlResolver = serviceUrlResolver;
        _loggerOverride = logger;
        _logger = logger ?? BootstrapLogger.CreateDefault();
    }

    public BootstrapResult Run(string[] args)
    {
        // Advanced only after each step returns, so its value in the catch block shows where
        // startup stopped; if ReadOptions throws, it is still Initializing.
        var state = BootstrapState.Initializing;
        ServiceProvider? serviceProvider = null;

        try
        {
            var configuration = BuildConfiguration();
            // The logger is swapped before options are validated, so a validation failure in
            // ReadOptions is logged with the configured level and directory.
            _logger = CreateLogger(configuration);
            var options = ReadOptions(configuration);
            state = BootstrapState.ConfigurationReady;

            serviceProvider = AppCompositionRoot.Build(configuration);
            state = BootstrapState.ServicesReady;

            var startupActivation = StartupActivationSelector.Select(args);
            state = BootstrapState.StartupReady;

            return new BootstrapResult
            {
                State = state,
                Configuration = configuration,
                ServiceProvider = serviceProvider,
                ApplicationOptions = options,
                StartupActivation = startupActivation
            };
        }
        catch (Exception exception)
        {
            // A failed start hands on no services, so the ones already built are released here.
            serviceProvider?.Dispose();
            // The same id goes into the logged event and the returned result, tying the two
            // together.
            var correlationId = DiagnosticCorrelation.Create();
            _logger.LogDiagnostic(
                AppErrorCatalog.BootstrapFailure(
                    state,
                    correlationId,
                    exception));

            // Configuration, ServiceProvider, ApplicationOptions and StartupActivation stay null
            // on this path.
            return new BootstrapResult
            {
                State = BootstrapState.Failed,
                Failure = exception,
                FailureCorrelationId = correlationId
            };
        }
    }

    private IConfiguration BuildConfiguration()
    {
        // appsettings.json is required, so Build throws when the file is absent, and that
        // exception is caught in Run with state still Initializing.
        var builder = new ConfigurationBuilder()
            .SetBasePath(_basePath)
            .AddJsonFile("appsettings.json", optional: false, reloadOnChange: true);

        var resolvedUrl = _serviceUrlResolver.Resolve();

        // A null or blank resolved URL adds nothing, leaving the JSON values in force; otherwise
        // the in-memory source is added last and overrides any ElribexConnectUrl from the JSON.
        if (!string.IsNullOrWhiteSpace(resolvedUrl))
        {
            builder.AddInMemoryCollection(new Dictionary<string, string?>
            {
                ["ElribexConnectUrl"] = resolvedUrl
            });
        }

        return builder.Build();
    }

    private BootstrapLogger CreateLogger(IConfiguration configuration)
    {
        // The override is kept only when configuration sets neither logging key; with an override
        // and only Logging:LogDirectory set, a new logger with the Warning level replaces it.
        if (_loggerOverride is not null
            && string.IsNullOrWhiteSpace(configuration["Logging:MinimumLevel"])
            && string.IsNullOrWhiteSpace(configuration["Logging:LogDirectory"]))
        {
            return _loggerOverride;
        }

        var levelText = configuration["Logging:MinimumLevel"];
        var level = BootstrapLogLevel.Warning;

        if (!string.IsNullOrWhiteSpace(levelText))
        {
            // An unparsable level does not throw here; ReadOptions, which runs next, rejects the
            // same text.
            Enum.TryParse(levelText, ignoreCase: true, out level);
        }

        return new BootstrapLogger(new BootstrapLoggingOptions
        {
            MinimumLevel = level,
            LogDirectory = configuration["Logging:LogDirectory"]
                ?? BootstrapLogger.GetDefaultLogDirectory()
        });
    }

    private static BootstrapApplicationOptions ReadOptions(IConfiguration configuration)
    {
        // The fallback applies only when ElribexConnectUrl is absent: an empty value such as "" is
        // kept by ??, fails the blank check and throws instead of falling back to
        // Application:ServiceUrl.
        var serviceUrlText = configuration["ElribexConnectUrl"]
            ?? configuration["Application:ServiceUrl"];

        if (string.IsNullOrWhiteSpace(serviceUrlText))
        {
            throw new BootstrapValidationException(
                "Missing required service URL configuration.");
        }

        if (!Uri.TryCreate(serviceUrlText, UriKind.Absolute, out var serviceUri)
            || serviceUri.Scheme is not "http" and not "https")
        {
            throw new BootstrapValidationException(
                "Configured service URL must be an absolute HTTP or HTTPS URI.");
        }

        var modeText = configuration["Application:Mode"];
        var mode = ApplicationMode.User;

        // A missing or blank mode leaves the User default; any other text that does not name an
        // ApplicationMode throws.
        if (!string.IsNullOrWhiteSpace(modeText)
            && !Enum.TryParse(modeText, ignoreCase: true, out mode))
        {
            throw new BootstrapValidationException(
                $"Unsupported application mode '{modeText}'.");
        }

        var levelText = configuration["Logging:MinimumLevel"];
        var level = BootstrapLogLevel.Warning;

        if (!string.IsNullOrWhiteSpace(levelText)
            && !Enum.TryParse(levelText, ignoreCase: true, out level))
        {
            throw new BootstrapValidationException(
                $"Unsupported bootstrap log level '{levelText}'.");
        }

        return new BootstrapApplicationOptions
        {
            ServiceUrl = serviceUri,
            Mode = mode,
            Logging = new BootstrapLoggingOptions
            {
                MinimumLevel = level,
                LogDirectory = configuration["Logging:LogDirectory"]
                    ?? BootstrapLogger.GetDefaultLogDirectory()
            }
        };
    }
}

/// <summary>
/// On success every property but Failure and FailureCorrelationId is set; on failure only State,
/// Failure and FailureCorrelationId are.
/// </summary>
public sealed class BootstrapResult
{
    public required BootstrapState State { get; init; }

    public IConfiguration? Configuration { get; init; }

    /// <summary>
    /// Run disposes the provider only when startup fails; on success it is handed out undisposed.
    /// </summary>
    public ServiceProvider? ServiceProvider { get; init; }

    public BootstrapApplicationOptions? ApplicationOptions { get; init; }

    public StartupActivationRequest? StartupActivation { get; init; }

    public Exception? Failure { get; init; }

    public string? FailureCorrelationId { get; init; }
}
