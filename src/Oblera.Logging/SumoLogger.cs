/*
 * Sends log entries as JSON over HTTP POST to an endpoint chosen by environment, with error.log or
 * other.log chosen by level. LogAsync builds the payload on the calling thread and then posts it
 * from a started background task. That task reports the outcome to a local EventLogLogger and, on
 * a 200 response, to RequestSuccessHandler. Scope is read when the payload is built, so it has to
 * be set before logging for it to appear in an entry.
 */
using System;
using System.Reflection;
using System.Net;
using System.Net.Http;
using System.Diagnostics;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;


namespace Oblera.Logging;

/// <summary>
/// Logger specific to Sumo Logic.
/// </summary>
public class SumoLogger : Logger
{
    public string EnvironmentType { get; init; }
    public LogMetadata Metadata { get; init; }
    public string Scope { get; set; }

    private const string PROD_OBLERA_DOMAIN = "service.example";
    private const string DEV_OBLERA_DOMAIN = "dev.service-dev.example";
    private const string OBLERA_ENVIRONMENT_PROD_VALUE = "production";
    private const string OBLERA_ENVIRONMENT_DEV_VALUE = "development";

    public Action RequestSuccessHandler;

    /// <summary>
    /// Shared by every SumoLogger instance; records send outcomes locally instead of through the
    /// remote endpoint.
    /// </summary>
    private static Logger LocalLogger = new EventLogLogger();

    public SumoLogger(string environment)
    {
        EnvironmentType = environment;
        // Machine, user, assembly version and process start time are captured once here and
        // attached to every entry as process_metadata.
        Metadata = new LogMetadata(
            Environment.MachineName,
            Environment.UserName,
            Assembly.GetExecutingAssembly()?.GetName().Version?.ToString(),
            Process.GetCurrentProcess().StartTime.ToString());
    }

    protected override Task LogAsync(LogLevel level, string message, object data = null)
    {
        string apiUrl = GetLogApiUrl(level);

        dynamic logData = BuildLogData(level, message, data);

        // Blocking on Wait inside this task keeps the HttpClient and content alive until the
        // response has been handled, and lets the surrounding catch see a failed post.
        var sendSumoLogTask = new Task(() =>
        {
            string body = JsonConvert.SerializeObject(logData);

            using (var _httpClient = new HttpClient())
            {
                using (HttpContent httpContent = new StringContent(body, Encoding.UTF8, "application/json"))
                {
                    try
                    {
                        _httpClient.PostAsync(apiUrl, httpContent).ContinueWith(httpTask =>
                        {
                            // Any status other than 200, such as 201, is treated as an error.
                            // Reading Result on a failed post throws, and Wait then surfaces it as
                            // an AggregateException, which the catch logs locally, so the returned
                            // task still completes without a fault.
                            if (httpTask.Result.StatusCode != HttpStatusCode.OK)
                            {
                                LocalLogger.Error($"Error sending log. Status code: {httpTask.Result.StatusCode}");
                            }
                            else
                            {
                                LocalLogger.Info($"Sent {level} log to oblera successfuly: {httpTask.Result}");

                                RequestSuccessHandler?.Invoke();
                            }

                        }).Wait();
                    }
                    catch (Exception httpException)
                    {
                        LocalLogger.Error($"failed to load: {httpException.Message}");
                    }
                }
            }
        });

        sendSumoLogTask.Start();

        return sendSumoLogTask;
    }

    public string GetLogApiUrl(LogLevel level)
    {
        var apiUrlOrigin = GetApiUrlOrigin();
        // Example: LogLevel.Warning posts to {origin}/other.log, and only LogLevel.Error goes to
        // {origin}/error.log.
        var logFile = level == LogLevel.Error ? "error.log" : "other.log";

        return $"{apiUrlOrigin}/{logFile}";
    }

    private dynamic BuildLogData(LogLevel level, string message, object data = null)
    {
        // has_details is true even when data is null, and Scope fills both microservice and
        // domain.
        return new
        {
            body = new
            {
                level = level.Stringify(),
                microservice = Scope,
                message = message,
                data = new
                {
                    domain = Scope,
                    metadata = new
                    {
                        details = data,
                        has_details = true
                    },
                    time_submitted = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
                    process_metadata = Metadata,
                    tags = new
                    {
                        project = "integration_infra",
                        microservice = "process-utility-service"
                    }
                }
            }
        };
    }

    private string GetApiUrlOrigin()
    {
        var subDomain = PROD_OBLERA_DOMAIN;

        if (EnvironmentType == OBLERA_ENVIRONMENT_DEV_VALUE)
        {
            subDomain = DEV_OBLERA_DOMAIN;
        }
        else if (EnvironmentType != OBLERA_ENVIRONMENT_PROD_VALUE)
        {
            // create a prefix for a subdomain if the env is custom
            subDomain = $"{EnvironmentType}.{subDomain}";
        }

        return $"https://client-logs.{subDomain}";
    }
}
