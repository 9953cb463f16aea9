/*
 * Builds a sorted, case-insensitive list of model names from the configured Beltalor model
 * settings plus a fixed default, merged with model ids fetched from the API's models endpoint. The
 * fetched list is cached for the whole process for 15 minutes behind a lock. The HTTP call runs
 * outside that lock, so callers that find the cache expired at the same time may each fetch, and
 * the last one to finish stores its result. Fetch failures are logged and yield no API models, so
 * the configured names are still returned.
 */
using System.Net.Http.Headers;
using System.Text.Json;
using NorvaVel.Reports.Core.Models.Options;

namespace NorvaVel.Reports.Web.Services;

public static class OpenAiModelCatalog
{
  private static readonly object CacheLock = new();
  private static readonly TimeSpan CacheDuration = TimeSpan.FromMinutes(15);
  /// <summary>
  /// Starts at MinValue with the list null, so the first call with a key always fetches.
  /// </summary>
  private static DateTime cachedAtUtc = DateTime.MinValue;
  private static IReadOnlyList<string>? cachedApiModels;

  /// <summary>The API host, from OpenAI:BaseUrl when the services are registered.</summary>
  public static string BaseUrl { get; set; } = "https://api.openai.com";

  public static IReadOnlyList<string> GetAvailable(APISettingsOptions settings, ILogger logger)
  {
    // The set drops names that differ only in case, keeping the first spelling added, and returns
    // them sorted.
    var models = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
    Add(models, settings.Beltalor_AnalysisModel);
    Add(models, settings.Beltalor_ChatModel);
    Add(models, settings.Beltalor_QueryModel);
    Add(models, settings.Beltalor_model);
    Add(models, "gpt-5.4");

    foreach (var apiModel in LoadApiModels(settings.Beltalor_APIKey, logger))
      Add(models, apiModel);

    return models.ToArray();
  }

  private static IReadOnlyList<string> LoadApiModels(string? apiKey, ILogger logger)
  {
    // Without a key there is no request and no cache read, so only configured names come back.
    if (string.IsNullOrWhiteSpace(apiKey))
      return Array.Empty<string>();

    lock (CacheLock)
    {
      // A list fetched 14 minutes ago is reused; at 15 minutes it is fetched again.
      if (cachedApiModels is not null && DateTime.UtcNow - cachedAtUtc < CacheDuration)
        return cachedApiModels;
    }

    try
    {
      // Send is synchronous and blocks the caller for up to the 15-second timeout; a timeout
      // surfaces as TaskCanceledException and is caught below.
      using var httpClient = new HttpClient { Timeout = TimeSpan.FromSeconds(15) };
      using var request = new HttpRequestMessage(HttpMethod.Get, BaseUrl.TrimEnd('/') + "/v1/models");
      request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);

      using var response = httpClient.Send(request);
      response.EnsureSuccessStatusCode();
      using var document = JsonDocument.Parse(response.Content.ReadAsStream());
      // Reads the id of each entry in the root "data" array and keeps only non-blank ids
      // containing "gpt" in any case, trimmed, deduplicated and sorted.
      var models = document.RootElement.GetProperty("data")
          .EnumerateArray()
          .Select(item => item.TryGetProperty("id", out var value) ? value.GetString() : null)
          .Where(name => !string.IsNullOrWhiteSpace(name) && name.Contains("gpt", StringComparison.OrdinalIgnoreCase))
          .Select(name => name!.Trim())
          .Distinct(StringComparer.OrdinalIgnoreCase)
          .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
          .ToArray();

      lock (CacheLock)
      {
        cachedApiModels = models;
        cachedAtUtc = DateTime.UtcNow;
      }

      return models;
    }
    catch (Exception ex) when (ex is HttpRequestException or JsonException or InvalidOperationException or TaskCanceledException)
    {
      logger.LogWarning(ex, "Unable to load Beltalor models from OpenAI.");
      return Array.Empty<string>();
    }
  }

  /// <summary>
  /// Null or blank values are ignored; others are trimmed before adding.
  /// </summary>
  private static void Add(ISet<string> models, string? value)
  {
    if (!string.IsNullOrWhiteSpace(value))
      models.Add(value.Trim());
  }
}
