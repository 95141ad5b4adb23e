using System.Globalization;
using System.Net.Http.Json;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Nop.Core;
using Nop.Core.Http;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Localization;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout;

/// <summary>
/// Represents the licence and trial check of the plugin.
/// </summary>
/// <remarks>
/// A new installation runs in its trial period, which starts on first use and is recorded once in a file of the
/// application's data folder (uninstalling the plugin does not remove it). After the trial the status is
/// <see cref="LicenseStatus.TrialExpired"/>. A serial number or a longer trial is granted only by the licence server;
/// its answers carry nothing this plugin can verify, so a grant is never taken from them: its errors are reported.
/// </remarks>
public class TestDataPlugin
{
    #region Constants

    /// <summary>
    /// Gets the licence server base URL.
    /// </summary>
    public static string LicenceServerUrl => "https://licence.melvevo.example";

    /// <summary>
    /// Gets the length of the trial period in days.
    /// </summary>
    public static int TrialDays => 30;

    /// <summary>
    /// Gets the virtual path of the file that records the start of the trial period.
    /// </summary>
    public static string TrialStartPath => "~/App_Data/" + PluginLog.SystemName + ".trial";

    #endregion

    #region Fields

    private readonly IHttpClientFactory _httpClientFactory;
    private readonly ILocalizationService _localizationService;
    private readonly INopFileProvider _fileProvider;
    private readonly ISettingService _settingService;
    private readonly IStoreContext _storeContext;
    private readonly List<string> _errors = new();
    private readonly StringBuilder _debug = new();
    private DateTimeOffset? _trialStart;

    #endregion

    #region Ctor

    public TestDataPlugin(IHttpClientFactory httpClientFactory,
        ILocalizationService localizationService,
        INopFileProvider fileProvider,
        ISettingService settingService,
        IStoreContext storeContext)
    {
        _httpClientFactory = httpClientFactory;
        _localizationService = localizationService;
        _fileProvider = fileProvider;
        _settingService = settingService;
        _storeContext = storeContext;
    }

    #endregion

    #region Utilities

    /// <summary>
    /// Gets the start of the trial period, recording the current time on first use.
    /// A record that cannot be read or written counts as a trial that has long ended.
    /// </summary>
    private DateTimeOffset GetTrialStart()
    {
        if (_trialStart.HasValue)
            return _trialStart.Value;

        var path = _fileProvider.MapPath(TrialStartPath);
        try
        {
            if (!File.Exists(path))
            {
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                try
                {
                    using var writer = new StreamWriter(new FileStream(path, FileMode.CreateNew, FileAccess.Write));
                    _trialStart = DateTimeOffset.UtcNow;
                    writer.Write(_trialStart.Value.ToString("O", CultureInfo.InvariantCulture));
                    return _trialStart.Value;
                }
                catch (IOException) when (File.Exists(path))
                {
                    // recorded by another request at the same time
                }
            }

            _trialStart = DateTimeOffset.TryParse(File.ReadAllText(path), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var start)
                ? start
                : DateTimeOffset.MinValue;
        }
        catch (Exception exc) when (exc is IOException or UnauthorizedAccessException)
        {
            _trialStart = DateTimeOffset.MinValue;
        }

        return _trialStart.Value;
    }

    /// <summary>
    /// Gets the end of the trial period.
    /// </summary>
    private DateTimeOffset GetTrialEnd()
    {
        return GetTrialStart().AddDays(TrialDays);
    }

    /// <summary>
    /// Gets a plugin text.
    /// </summary>
    /// <param name="name">Resource name below <see cref="NetsEasyDefaults.ResourcePrefix"/>.</param>
    private async Task<string> GetTextAsync(string name)
    {
        return await _localizationService.GetResourceAsync(NetsEasyDefaults.ResourcePrefix + name);
    }

    /// <summary>
    /// Posts a request to the licence server and records its answer as debug text and its refusal as errors.
    /// </summary>
    /// <param name="action">The licence server action.</param>
    /// <param name="request">The request body.</param>
    private async Task AskLicenceServerAsync(string action, object request)
    {
        var url = LicenceServerUrl + "/licence/" + action;
        List<string> errors;
        try
        {
            var client = _httpClientFactory.CreateClient(NopHttpDefaults.DefaultHttpClient);
            using var response = await client.PostAsync(url, JsonContent.Create(request));
            var body = await response.Content.ReadAsStringAsync();
            _debug.AppendLine($"Licence server: POST {url} -> HTTP {(int)response.StatusCode} {body}");
            errors = ReadErrors(body);
            if (!errors.Any())
                errors.Add(await GetTextAsync("Licence.Refused"));
        }
        catch (Exception exc) when (exc is HttpRequestException or TaskCanceledException)
        {
            _debug.AppendLine($"Licence server: POST {url} failed: {exc.Message}");
            errors = new List<string> { string.Format(await GetTextAsync("Licence.ServerUnreachable"), exc.Message) };
        }

        _errors.AddRange(errors);
    }

    /// <summary>
    /// Reads the "errors" list of a licence server answer.
    /// </summary>
    private static List<string> ReadErrors(string body)
    {
        try
        {
            return (JObject.Parse(body)["errors"] as JArray)?.Values<string>().Where(e => !string.IsNullOrWhiteSpace(e)).ToList() ?? new List<string>();
        }
        catch (JsonException)
        {
            return new List<string>();
        }
    }

    #endregion

    #region Methods

    /// <summary>
    /// Gets the licence status: unregistered during the trial period, trial expired after it.
    /// </summary>
    public Task<LicenseStatus> GetLicenseStatusAsync()
    {
        var start = GetTrialStart();
        var now = DateTimeOffset.UtcNow;
        var inTrial = start <= now && now < GetTrialEnd();
        return Task.FromResult(inTrial ? LicenseStatus.Unregistered : LicenseStatus.TrialExpired);
    }

    /// <summary>
    /// Gets the message about the licence: the end of the trial period, or that it has ended.
    /// </summary>
    public async Task<string> GetMessageAboutLicenceAsync()
    {
        var name = await GetLicenseStatusAsync() == LicenseStatus.Unregistered ? "Licence.Trial" : "Licence.TrialExpired";
        return string.Format(await GetTextAsync(name), GetTrialPeriodEnd());
    }

    /// <summary>
    /// Asks the licence server to extend the trial period.
    /// </summary>
    /// <returns>False: no extension is taken from the server's answer (see the remarks); its errors are in <see cref="GetErrors"/>.</returns>
    public async Task<bool> RenewTrialPeriodAsync()
    {
        await AskLicenceServerAsync("renew", new { plugin = PluginLog.SystemName, storeUrl = await GetStoreUrlAsync(), trialEnd = GetTrialPeriodEnd() });
        return false;
    }

    /// <summary>
    /// Asks the licence server to register the serial number of the settings, if one is entered.
    /// </summary>
    public async Task RefreshRegisterAsync()
    {
        var serialNumber = (await _settingService.LoadSettingAsync<NetsEasyCheckoutSettings>()).SerialNumber;
        if (!string.IsNullOrWhiteSpace(serialNumber))
            await AskLicenceServerAsync("register", new { plugin = PluginLog.SystemName, storeUrl = await GetStoreUrlAsync(), serialNumber = serialNumber.Trim() });
    }

    /// <summary>
    /// Gets the URL of the store the licence is for.
    /// </summary>
    public async Task<string> GetStoreUrlAsync()
    {
        return (await _storeContext.GetCurrentStoreAsync())?.Url ?? string.Empty;
    }

    /// <summary>
    /// Gets the end of the trial period (UTC).
    /// </summary>
    public string GetTrialPeriodEnd()
    {
        return GetTrialEnd().UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Gets a value indicating whether the licence server reported errors.
    /// </summary>
    public bool HasErrors()
    {
        return _errors.Any();
    }

    /// <summary>
    /// Gets the errors the licence server reported.
    /// </summary>
    public IEnumerable<string> GetErrors()
    {
        return _errors;
    }

    /// <summary>
    /// Gets the debug text of the licence server calls.
    /// </summary>
    public string GetDebug()
    {
        return _debug.ToString();
    }

    #endregion
}
