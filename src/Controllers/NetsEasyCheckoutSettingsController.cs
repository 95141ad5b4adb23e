/*
 * Serves the admin settings page for the Nets Easy payment plugin. The GET Configure action loads
 * store-scoped settings, creates a webhook secret if the stored one is invalid, builds the view
 * model with per-store override flags, and raises warnings about the webhook URL, checkout key,
 * currency and terms page. The POST actions share the Configure action name and are told apart by
 * the submit button. Saving cleans the keys, probes the API to find a missing key prefix and its
 * environment, persists global and per-store values, clears the settings caches, then re-renders
 * through the GET action. Other actions regenerate the webhook secret, test the connection, renew
 * the trial and manage the plugin log file.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Core;
using Nop.Core.Caching;
using Nop.Core.Domain.Directory;
using Nop.Data;
using Nop.Services;
using Nop.Services.Configuration;
using Nop.Services.Directory;
using Nop.Services.Localization;
using Nop.Services.Messages;
using Nop.Services.Security;
using Nop.Services.Stores;
using Nop.Services.Topics;
using Nop.Web.Areas.Admin.Controllers;
using Nop.Web.Framework;
using Nop.Web.Framework.Controllers;
using Nop.Web.Framework.Mvc;
using Nop.Web.Framework.Mvc.Filters;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Domain.Api;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Helpers;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Models;
using MelveVo.Plugin.Payments.NetsEasyCheckout.Services;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Controllers
{
    /// <summary>
    /// Represents the controller class for the Nets Easy Checkout settings page in the admin area.
    /// </summary>
    public class NetsEasyCheckoutSettingsController : BaseAdminController
    {
        private readonly INetsEasyPaymentManager _netsEasyPaymentManager;
        private readonly INetsEasyApiClient _apiClient;
        private readonly ISettingService _settingService;
        private readonly IStaticCacheManager _staticCacheManager;
        private readonly ICurrencyService _currencyService;
        private readonly ILanguageService _languageService;
        private readonly ILocalizationService _localizationService;
        private readonly INotificationService _notificationService;
        private readonly IStoreService _storeService;
        private readonly IStoreContext _storeContext;
        private readonly ITopicService _topicService;
        private readonly IWebHelper _webHelper;
        /// <summary>
        /// The platform logger records probe and connection exceptions as warnings, while the
        /// plugin's own logger further down holds debug messages and the downloadable log file.
        /// </summary>
        private readonly Nop.Services.Logging.ILogger _nopLogger;
        private readonly CurrencySettings _currencySettings;
        /// <summary>
        /// Read once from the injected settings when the controller is built, so it holds the value
        /// in force for this request, not a value saved during it.
        /// </summary>
        private bool _showDebugInfo;
        private readonly TestDataPlugin _testDataPlugin;
        private readonly ZENDATRALogger _zendatraLogger;

        #region Ctor

        /// <summary>
        /// Initializes a new instance of the <see cref="NetsEasyCheckoutSettingsController"/> class.
        /// </summary>
        /// <param name="netsEasyPaymentManager">The Nets Easy payment manager.</param>
        /// <param name="apiClient">The Nets Easy API client.</param>
        /// <param name="settingService">The setting service.</param>
        /// <param name="staticCacheManager">The static cache manager.</param>
        /// <param name="currencyService">The currency service.</param>
        /// <param name="languageService">The language service.</param>
        /// <param name="localizationService">The localization service.</param>
        /// <param name="notificationService">The notification service.</param>
        /// <param name="storeService">The store service.</param>
        /// <param name="storeContext">The store context.</param>
        /// <param name="topicService">The topic service.</param>
        /// <param name="webHelper">The web helper.</param>
        /// <param name="logger">The default logger.</param>
        /// <param name="currencySettings">The currency settings.</param>
        /// <param name="netsEasyCheckoutSettings">The Nets Easy Checkout settings.</param>
        public NetsEasyCheckoutSettingsController(INetsEasyPaymentManager netsEasyPaymentManager,
            INetsEasyApiClient apiClient,
            ISettingService settingService,
            IStaticCacheManager staticCacheManager,
            ICurrencyService currencyService,
            ILanguageService languageService,
            ILocalizationService localizationService,
            INotificationService notificationService,
            IStoreService storeService,
            IStoreContext storeContext,
            ITopicService topicService,
            IWebHelper webHelper,
            Nop.Services.Logging.ILogger logger,
            CurrencySettings currencySettings,
            NetsEasyCheckoutSettings netsEasyCheckoutSettings,
            TestDataPlugin tdp,
            ZENDATRALogger zendatraLogger)
        {
            _netsEasyPaymentManager = netsEasyPaymentManager;
            _apiClient = apiClient;
            _settingService = settingService;
            _staticCacheManager = staticCacheManager;
            _currencyService = currencyService;
            _languageService = languageService;
            _localizationService = localizationService;
            _notificationService = notificationService;
            _storeService = storeService;
            _storeContext = storeContext;
            _topicService = topicService;
            _webHelper = webHelper;
            _nopLogger = logger;
            _currencySettings = currencySettings;
            _testDataPlugin = tdp;
            // This is a snapshot: a debug flag changed by the save action is not reflected here,
            // which is why the save action also checks the posted flag before writing its debug
            // line.
            _showDebugInfo = netsEasyCheckoutSettings.showDebugInfo;
            _zendatraLogger = zendatraLogger;
        }

        /// <summary>
        /// Writes a message to the plugin log when debug info is enabled.
        /// </summary>
        /// <param name="message">The message to log.</param>
        private async Task AddDebugInfo(string message)
        {
            // Logging happens only when the debug flag was on at construction; otherwise the
            // message is dropped.
            if (_showDebugInfo)
            {
                await _zendatraLogger.LogMessageAsync(message);
            }
        }
        /// <summary>
        /// Gets the path of a plugin file of the given type.
        /// </summary>
        /// <param name="type">File type.</param>
        /// <returns></returns>
        private string GetLogName(string type)
        {
            // Joins the folder, a fixed prefix, the type and a .json extension; for example a type
            // of "debug" gives the folder followed by NETSX_debug.json.
            return PluginLog.Folder + "NETSX_" + type + ".json";
        }

        /// <summary>
        /// Displays the license message, if any, as an error notification.
        /// </summary>
        private async Task DisplayLicenseMessageAsync()
        {
            var message = await _testDataPlugin.GetMessageAboutLicenceAsync();
            // Both a null and an empty message mean there is nothing to report, so no notification
            // is added.
            if (!string.IsNullOrEmpty(message))
            {
                DisplayError(message);
            }
        }

        /// <summary>
        /// Displays an error notification.
        /// </summary>
        private void DisplayError(string message, bool encode = true)
        {
            _notificationService.ErrorNotification(message, encode);
        }

        /// <summary>
        /// Displays a warning notification.
        /// </summary>
        private void DisplayWarning(string message, bool encode = true)
        {
            _notificationService.WarningNotification(message, encode);
        }

        /// <summary>
        /// Displays a success notification.
        /// </summary>
        private void DisplaySuccess(string message, bool encode = true)
        {
            _notificationService.SuccessNotification(message, encode);
        }

        /// <summary>
        /// Redirects to the configuration page.
        /// </summary>
        private IActionResult RedirectToConfigure()
        {
            // Returns a redirect rather than a rendered view, so a browser refresh after one of
            // these actions does not post the form again.
            return RedirectToAction("Configure", new { area = AreaNames.ADMIN });
        }

        /// <summary>
        /// Gets a localized resource.
        /// </summary>
        /// <param name="name">The resource name.</param>
        private async Task<string> GetResourceAsync(string name)
        {
            return await _localizationService.GetResourceAsync(name);
        }

        #endregion

        #region Logs

        /// <summary>
        /// Clears the log file.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public IActionResult ClearLogFile()
        {
            // The log is cleared without any confirmation step, and the user is then sent back to
            // the settings page.
            _zendatraLogger.ClearLogFile();
            return RedirectToAction("Configure", new { area = AreaNames.ADMIN });
        }

        /// <summary>
        /// Downloads the log file.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> GetLogFile()
        {

            var fileBytes = await _zendatraLogger.ReadAllBytesAsync();
            // A null result means there is no log content to send, so the user is sent back to the
            // settings page instead of getting an empty download.
            if (fileBytes != null)
            {
                // The download name is taken from the logger's own file path, so it always matches
                // the file on disk.
                return File(fileBytes, "application/octet-stream", Path.GetFileName(_zendatraLogger.GetLogFilePath()));
            }
            return RedirectToAction("Configure", new { area = AreaNames.ADMIN });

        }

        #endregion

        #region Trial period/registration

        /// <summary>
        /// Renews the trial period and then returns to the configuration page.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> ExtendTrial()
        {
            // On failure the debug text is logged before the errors are shown, and every error
            // becomes its own notification; success shows a single localized message.
            if (!await _testDataPlugin.RenewTrialPeriodAsync())
            {
                await AddDebugInfo(_testDataPlugin.GetDebug());
                if (_testDataPlugin.HasErrors())
                {
                    foreach (var e in _testDataPlugin.GetErrors())
                    {
                        DisplayError(e);
                    }
                }
            }
            else
            {
                DisplaySuccess(await GetResourceAsync("NetsEasyCheckout.ExtensionMessage"));
            }

            return RedirectToConfigure();
        }

        #endregion

        #region Configure

        /// <summary>
        /// Returns a value indicating whether the URI is a public HTTPS endpoint.
        /// </summary>
        /// <param name="value">The URL to check.</param>
        /// <returns><c>true</c> if the URL is a public HTTPS endpoint; otherwise, <c>false</c>.</returns>
        private static bool IsPublicHttpsEndpoint(string? value)
        {
            // Blank input and strings that are not absolute URIs, such as relative paths, count as
            // not public.
            if (string.IsNullOrWhiteSpace(value) || !Uri.TryCreate(value, UriKind.Absolute, out var uri))
                return false;

            return uri.Scheme == Uri.UriSchemeHttps
                && !uri.IsLoopback
                && !uri.Host.Contains("localhost", StringComparison.OrdinalIgnoreCase)
                && !uri.Host.StartsWith("127.", StringComparison.Ordinal);
        }

        /// <summary>
        /// Returns a value indicating whether the value starts with the prefix.
        /// </summary>
        /// <param name="value">The value to check.</param>
        /// <param name="prefix">The prefix to look for.</param>
        /// <returns><c>true</c> if the value starts with the prefix; otherwise, <c>false</c>.</returns>
        private static bool HasPrefixText(string? value, string prefix)
        {
            // Null is treated as empty text, and leading and trailing whitespace is ignored, so "
            // TEST-abc" matches the prefix "test-" because the comparison ignores case.
            return (value ?? "").Trim().StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Detects the API environment for the configured secret key.
        /// </summary>
        /// <param name="settings">The Nets Easy Checkout settings.</param>
        /// <returns>The API environment detection result.</returns>
        private async Task<EnvironmentDetectionResult> DetectEnvironmentAsync(NetsEasyCheckoutSettings settings)
        {
            // Unchanged covers both an empty secret key and a key that already carries a
            // recognized prefix; in the second case only the checkout key prefix is adjusted
            // below.
            var result = EnvironmentDetectionResult.Unchanged;

            if (string.IsNullOrEmpty(settings.SecretKey))
                return result;

            // A key without a recognized prefix is probed against the API to find which
            // environment accepts it. Until a probe succeeds the result is Unrecognized.
            if (!NetsEasyKeys.HasPrefix(settings.SecretKey))
            {
                result = EnvironmentDetectionResult.Unrecognized;

                // The currently selected environment is tried first and the other one second; for
                // example, with UseSandbox true the sandbox is probed, then live.
                var environmentOrder = new[] { settings.UseSandbox, !settings.UseSandbox };
                foreach (var useSandbox in environmentOrder)
                {
                    // A throwaway settings object carries each candidate, so the caller's settings
                    // change only once a probe is accepted. The final argument is false here and
                    // true for the checkout key below.
                    var probe = new NetsEasyCheckoutSettings
                    {
                        UseSandbox = useSandbox,
                        SecretKey = NetsEasyKeys.AddPrefix(settings.SecretKey, useSandbox, false)
                    };

                    try
                    {
                        // Asks for a payment with a freshly generated GUID. Only the authorization
                        // outcome matters here; a normal return is taken as proof that the key
                        // works in this environment.
                        await _apiClient.GetPaymentAsync(Guid.NewGuid().ToString(), probe);
                    }
                    catch (NetsEasyException ex) when (ex.IsUnauthorized)
                    {
                        // Unauthorized means the key does not belong to this environment, so the
                        // loop moves on to the other environment.
                        continue;
                    }
                    catch (NetsEasyException ex) when (ex.IsNotFound || ex.IsBadRequest)
                    {
                    }
                    catch (Exception exc)
                    {
                        // Any other failure stops detection at once and leaves the secret key,
                        // sandbox flag and checkout key as they were.
                        await _nopLogger.WarningAsync("Nets Easy Checkout: API auto-detect probe error. " + exc.Message, exc);
                        return EnvironmentDetectionResult.ProbeFailed;
                    }

                    // Accepting a probe copies the prefixed key and the matching sandbox flag into
                    // the caller's settings, overriding the sandbox choice that was posted.
                    settings.SecretKey = probe.SecretKey;
                    settings.UseSandbox = useSandbox;

                    result = useSandbox
                        ? EnvironmentDetectionResult.MissingPrefixDetectedSandbox
                        : EnvironmentDetectionResult.MissingPrefixDetectedLive;
                    break;
                }

                // Both environments refused the key, so it is left unprefixed and the checkout key
                // is not touched.
                if (result == EnvironmentDetectionResult.Unrecognized)
                    return result;
            }

            // Reached only for a key that was already prefixed or that a probe accepted; the
            // checkout key then gets the prefix of the mode that IsTestMode reports for the
            // updated settings.
            settings.CheckoutKey = NetsEasyKeys.AddPrefix(settings.CheckoutKey, NetsEasyKeys.IsTestMode(settings), true);
            return result;
        }
        /// <summary>
        /// Displays the configuration page.
        /// </summary>
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure()
        {
            // Wait for locales to install before config
            await InstallLocaleResources.UpdateAsync();

            // Zero means the default, all-stores scope; a positive value is the store whose
            // overrides are being edited.
            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var netsEasyCheckoutSettings = await _settingService.LoadSettingAsync<NetsEasyCheckoutSettings>(storeId);

            // Generate webhook secret if necessary
            if (!NetsEasyTextHelper.IsValidWebhookAuthorization(netsEasyCheckoutSettings.WebhookSecret))
            {
                // A new secret replaces any stored value that fails the webhook authorization
                // check, so the page never shows an unusable secret.
                netsEasyCheckoutSettings.WebhookSecret = NetsEasyTextHelper.GenerateSecret(NetsEasyDefaults.WebhookSecretLength);
                // The new secret goes to the current store only when that store already overrides
                // it; otherwise it goes to the default scope. For example, in store 2 with no
                // store-2 value, it is saved for store 0.
                var webhookSecretOverrideStore = storeId > 0 && await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.WebhookSecret, storeId)
                    ? storeId
                    : 0;
                await _settingService.SaveSettingAsync(netsEasyCheckoutSettings, x => x.WebhookSecret, webhookSecretOverrideStore);
            }

            // The view model is filled from the stored settings, never from posted values, so any
            // caller that delegates here sees what is persisted.
            var model = new ConfigurationModel
            {
                UseSandbox = netsEasyCheckoutSettings.UseSandbox,
                SecretKey = netsEasyCheckoutSettings.SecretKey,
                CheckoutKey = netsEasyCheckoutSettings.CheckoutKey,
                WebhookUrl = _netsEasyPaymentManager.GetWebhookUrl(netsEasyCheckoutSettings),
                WebhookSecret = netsEasyCheckoutSettings.WebhookSecret,
                CreateOrderModeId = (int)netsEasyCheckoutSettings.CreateOrderMode,
                IntegrationTypeId = (int)netsEasyCheckoutSettings.IntegrationType,
                TransactModeId = (int)netsEasyCheckoutSettings.TransactMode,
                SupportMultiCurrency = netsEasyCheckoutSettings.SupportMultiCurrency,
                SkipPaymentInfo = netsEasyCheckoutSettings.SkipPaymentInfo,
                RedirectionTip = netsEasyCheckoutSettings.RedirectionTip,
                AdditionalFee = netsEasyCheckoutSettings.AdditionalFee,
                AdditionalFeePercentage = netsEasyCheckoutSettings.AdditionalFeePercentage,
                showDebugInfo = netsEasyCheckoutSettings.showDebugInfo,
                SerialNumber = netsEasyCheckoutSettings.SerialNumber,
            };
            // Each dropdown is built from the enum type of the current value, with that value as
            // the selection.
            model.CreateOrderModeValues = await netsEasyCheckoutSettings.CreateOrderMode.ToSelectListAsync();
            model.IntegrationTypeValues = await netsEasyCheckoutSettings.IntegrationType.ToSelectListAsync();
            model.TransactModeValues = await netsEasyCheckoutSettings.TransactMode.ToSelectListAsync();
            model.ActiveStoreScopeConfiguration = storeId;

            // Display localized fields for languages
            await AddLocalesAsync(_languageService, model.Locales, async (locale, languageId) =>
            {
                // Loads each language's redirection tip from the default-scope setting, without
                // falling back to the default value when no translation exists.
                locale.RedirectionTip = await _localizationService.GetLocalizedSettingAsync(netsEasyCheckoutSettings, x => x.RedirectionTip, languageId, 0, false, false);
            });

            // Check configuration
            if (!string.IsNullOrWhiteSpace(model.SecretKey))
            {
                // The API mode label is shown only once a secret key is set; the test or live
                // resource depends on IsTestMode for the loaded settings.
                model.ApiMode = await GetResourceAsync(_netsEasyPaymentManager.IsTestMode(netsEasyCheckoutSettings) ? NetsEasyDefaults.TestMode : NetsEasyDefaults.LiveMode);
            }

            // License
            model.LicenseStatus = await _testDataPlugin.GetLicenseStatusAsync();
            model.StoreUrl = await _testDataPlugin.GetStoreUrlAsync();
            model.TrialPeriodEnd = _testDataPlugin.GetTrialPeriodEnd();

            // Overrides
            if (storeId > 0)
            {
                // Override flags are checked only for a specific store, because the default scope
                // has nothing to override. WebhookSecret is checked here even though the save
                // action does not write it.
                model.UseSandbox_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.UseSandbox, storeId);
                model.SecretKey_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.SecretKey, storeId);
                model.CheckoutKey_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.CheckoutKey, storeId);                   
                model.WebhookSecret_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.WebhookSecret, storeId);
                model.CreateOrderModeId_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.CreateOrderMode, storeId);
                model.IntegrationTypeId_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.IntegrationType, storeId);
                model.TransactModeId_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.TransactMode, storeId);
                model.SupportMultiCurrency_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.SupportMultiCurrency, storeId);
                model.SkipPaymentInfo_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.SkipPaymentInfo, storeId);
                model.RedirectionTip_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.RedirectionTip, storeId);
                model.AdditionalFee_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.AdditionalFee, storeId);
                model.AdditionalFeePercentage_OverrideForStore = await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.AdditionalFeePercentage, storeId);
            }

            // Errors
            if (_testDataPlugin.HasErrors())
            {
                // Every error the license helper reports is shown as its own notification.
                foreach (var e in _testDataPlugin.GetErrors())
                {
                    DisplayError(e);
                }
            }

            // License message
            await DisplayLicenseMessageAsync();

            // Webhook warning
            if (!IsPublicHttpsEndpoint(model.WebhookUrl))
            {
                // The warning is both put on the model and raised as a notification, so it shows
                // on the page and in the notification area.
                model.WebhookUrlWarning = await GetResourceAsync("NetsEasyCheckout.Fields.WebhookUrl.Warning");
                DisplayWarning(model.WebhookUrlWarning);
            }

            // Embedded checkout without checkout key is invalid
            if (netsEasyCheckoutSettings.IntegrationType == NetsEasyIntegrationType.EmbeddedCheckout && string.IsNullOrWhiteSpace(netsEasyCheckoutSettings.CheckoutKey))
            {
                // The embedded integration needs a checkout key, so a blank one gets a warning
                // even though the settings were saved.
                DisplayWarning(await GetResourceAsync("NetsEasyCheckout.CheckoutKeyMissing.Warning"));
            }

            // Currency warning
            var primaryStoreCurrency = await _currencyService.GetCurrencyByIdAsync(_currencySettings.PrimaryStoreCurrencyId);
            // No warning is shown if the primary currency cannot be loaded, or if multi-currency
            // support is on, because then an unsupported primary currency is not used on its own.
            if (primaryStoreCurrency != null && !NetsEasyAmount.IsSupportedCurrency(primaryStoreCurrency.CurrencyCode) && !netsEasyCheckoutSettings.SupportMultiCurrency)
            {
                // The localized template gets the currency code as its placeholder value.
                model.CurrencyWarning = string.Format(await GetResourceAsync("NetsEasyCheckout.CurrencyWarning"), primaryStoreCurrency.CurrencyCode);
                DisplayWarning(model.CurrencyWarning);
            }

            // Terms page warning
            if (await _topicService.GetTopicBySystemNameAsync(NetsEasyDefaults.TermsTopicSystemName, storeId) == null)
            {
                // The warning uses the terms URL from the payment manager, so the admin sees where
                // the missing topic is expected.
                var titleWarning = await GetResourceAsync("NetsEasyCheckout.TermsPageMissing.Title");
                model.TermsUrlWarning = string.Format(titleWarning, await _netsEasyPaymentManager.GetTermsUrlAsync());
                DisplayWarning(model.TermsUrlWarning);
            }
            // The view path is resolved at run time, not through the standard view location.
            return View(await ResolveViewPathHelper.GetViewPathAsync("Configure"), model);
        }

        /// <summary>
        /// Saves settings.
        /// </summary>
        /// <param name="model"></param>
        [HttpPost]
        [FormValueRequired("save")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> Configure(ConfigurationModel model)
        {
            // An invalid post is handled by the GET action, which rebuilds the page from stored
            // settings rather than from the posted values.
            if (!ModelState.IsValid)
            {
                return await Configure();
            }

            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            var netsEasyCheckoutSettings = await _settingService.LoadSettingAsync<NetsEasyCheckoutSettings>(storeId);
            netsEasyCheckoutSettings.UseSandbox = model.UseSandbox;
            // Keys are cleaned before detection so that prefix checks and probes see the
            // normalized text.
            netsEasyCheckoutSettings.SecretKey = NetsEasyKeys.CleanKey(model.SecretKey);
            netsEasyCheckoutSettings.CheckoutKey = NetsEasyKeys.CleanKey(model.CheckoutKey);
            // Detection runs before anything is saved, so any prefix or sandbox flag it finds is
            // persisted by the saves below.
            var environmentDetectionResult = await DetectEnvironmentAsync(netsEasyCheckoutSettings);
            netsEasyCheckoutSettings.CreateOrderMode = (CreateOrderMode)model.CreateOrderModeId;
            netsEasyCheckoutSettings.IntegrationType = (NetsEasyIntegrationType)model.IntegrationTypeId;
            netsEasyCheckoutSettings.TransactMode = (TransactMode)model.TransactModeId;
            netsEasyCheckoutSettings.SupportMultiCurrency = model.SupportMultiCurrency;
            netsEasyCheckoutSettings.SkipPaymentInfo = model.SkipPaymentInfo;
            netsEasyCheckoutSettings.RedirectionTip = (model.RedirectionTip ?? "").Trim();
            netsEasyCheckoutSettings.AdditionalFee = model.AdditionalFee;
            netsEasyCheckoutSettings.AdditionalFeePercentage = model.AdditionalFeePercentage;
            netsEasyCheckoutSettings.showDebugInfo = model.showDebugInfo;
            // A missing serial number is stored as empty text and any other value is trimmed.
            netsEasyCheckoutSettings.SerialNumber = string.IsNullOrEmpty(model.SerialNumber) ? "" : model.SerialNumber.Trim();
            // The debug flag and serial number are always saved to the default scope, so they
            // apply to every store. The false argument defers cache clearing to the single call
            // after all saves.
            await _settingService.SaveSettingAsync(netsEasyCheckoutSettings, x => x.showDebugInfo, 0, false);
            await _settingService.SaveSettingAsync(netsEasyCheckoutSettings, x => x.SerialNumber, 0, false);
            // In the default scope each value is saved; in a store scope it is saved for that
            // store only when its override box is ticked, and otherwise the store-specific value
            // is removed so the default applies.
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.UseSandbox, model.UseSandbox_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.SecretKey, model.SecretKey_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.CheckoutKey, model.CheckoutKey_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.CreateOrderMode, model.CreateOrderModeId_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.IntegrationType, model.IntegrationTypeId_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.TransactMode, model.TransactModeId_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.SupportMultiCurrency, model.SupportMultiCurrency_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.SkipPaymentInfo, model.SkipPaymentInfo_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.RedirectionTip, model.RedirectionTip_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.AdditionalFee, model.AdditionalFee_OverrideForStore, storeId, false);
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.AdditionalFeePercentage, model.AdditionalFeePercentage_OverrideForStore, storeId, false);
            // Cache clearing is skipped in each save above and done once here.
            await _settingService.ClearCacheAsync();

            // Runs before the localized values below are saved against the default-scope
            // redirection tip. This save passes true, so it clears the cache itself.
            if (!await _settingService.SettingExistsAsync(netsEasyCheckoutSettings, x => x.RedirectionTip, 0))
            {
                await _settingService.SaveSettingAsync(netsEasyCheckoutSettings, x => x.RedirectionTip, 0, true);
            }
            // Removes the cached dictionary of all settings so the next load reads the values just
            // written.
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Save locales
            foreach (var locale in model.Locales)
            {
                // Each language's tip is trimmed, and a null value is stored as empty text.
                await _localizationService.SaveLocalizedSettingAsync(
                    netsEasyCheckoutSettings,
                    x => x.RedirectionTip,
                    locale.LanguageId,
                    (locale.RedirectionTip ?? "").Trim());
            }

            // Refresh license
            await _testDataPlugin.RefreshRegisterAsync();

            // API environment detection message
            if (environmentDetectionResult == EnvironmentDetectionResult.MissingPrefixDetectedSandbox || environmentDetectionResult == EnvironmentDetectionResult.MissingPrefixDetectedLive)
            {
                // A detected environment gives a success notice naming sandbox or live;
                // ProbeFailed and Unchanged give no notice here.
                DisplaySuccess(await GetResourceAsync(environmentDetectionResult == EnvironmentDetectionResult.MissingPrefixDetectedSandbox ? "NetsEasyCheckout.Missing.Prefix.Sandbox" : "NetsEasyCheckout.Missing.Prefix.Live"));
            }
            else if (environmentDetectionResult == EnvironmentDetectionResult.Unrecognized)
            {
                DisplayError(await GetResourceAsync("NetsEasyCheckout.API.Unrecognized"));
            }

            // API prefix validation notifications
            var rawSecretKey = netsEasyCheckoutSettings.SecretKey ?? "";
            var rawCheckoutKey = netsEasyCheckoutSettings.CheckoutKey ?? "";
            var hasTestPrefix = HasPrefixText(rawSecretKey, NetsEasyDefaults.TestSecretKeyPrefix);
            var hasLivePrefix = HasPrefixText(rawSecretKey, NetsEasyDefaults.LiveSecretKeyPrefix);
            if (!string.IsNullOrWhiteSpace(rawSecretKey))
            {
                // A key with neither prefix gets the wrong-environment warning only when detection
                // did not already report it as unrecognized. After a failed probe, for example,
                // the key stays unprefixed and this warning appears.
                if (!hasTestPrefix && !hasLivePrefix)
                {
                    if (environmentDetectionResult != EnvironmentDetectionResult.Unrecognized)
                    {
                        _notificationService.WarningNotification(await GetResourceAsync("NetsEasyCheckout.WrongEnv"));
                    }
                }
                else if (hasTestPrefix != netsEasyCheckoutSettings.UseSandbox)
                {
                    _notificationService.WarningNotification(await GetResourceAsync("NetsEasyCheckout.WrongSettings"));
                }
            }

            if (!string.IsNullOrWhiteSpace(rawCheckoutKey) && !string.IsNullOrWhiteSpace(rawSecretKey))
            {
                // The checkout key is compared against the mode the payment manager reports: test
                // mode with a live-prefixed checkout key, or live mode with a test-prefixed one,
                // counts as a mismatch. A checkout key with neither prefix raises nothing.
                var expectedTest = _netsEasyPaymentManager.IsTestMode(netsEasyCheckoutSettings);
                var keysMismatch = (expectedTest && HasPrefixText(rawCheckoutKey, NetsEasyDefaults.LiveCheckoutKeyPrefix)) ||
                                   (!expectedTest && HasPrefixText(rawCheckoutKey, NetsEasyDefaults.TestCheckoutKeyPrefix));
                if (keysMismatch)
                {
                    _notificationService.WarningNotification(await GetResourceAsync("NetsEasyCheckout.Keys"));
                }
            }

            // The posted flag is checked too, because the flag captured at construction does not
            // yet include the value just saved.
            if (_showDebugInfo || model.showDebugInfo)
            {
                // Both keys are masked before being written to the log, and the line records the
                // store, environment, detection result and modes.
                await _zendatraLogger.LogMessageAsync($"Debug: Config save completed (storeId={storeId}, useSandbox={netsEasyCheckoutSettings.UseSandbox}, secret=[{NetsEasyKeys.MaskKey(rawSecretKey)}], checkout=[{NetsEasyKeys.MaskKey(rawCheckoutKey)}], detect={environmentDetectionResult}, createOrderMode={netsEasyCheckoutSettings.CreateOrderMode}, integrationType={netsEasyCheckoutSettings.IntegrationType}, transactMode={netsEasyCheckoutSettings.TransactMode}).");
            }

            // Save successful
            _notificationService.SuccessNotification(await _localizationService.GetResourceAsync("Admin.Plugins.Saved"));

            // Display configuration page
            ModelState.Clear();
            return await Configure();
        }

        /// <summary>
        /// Regenerates the webhook secret.
        /// </summary>
        /// <param name="model"></param>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("regeneratewebhooksecret")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> RegenerateWebhookSecret(ConfigurationModel model)
        {
            // Reload settings
            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // The posted model is not used; only the webhook secret changes and every other stored
            // setting stays as it is.
            var netsEasyCheckoutSettings = await _settingService.LoadSettingAsync<NetsEasyCheckoutSettings>(storeId);

            // Generate new secret and save
            netsEasyCheckoutSettings.WebhookSecret = NetsEasyTextHelper.GenerateSecret(NetsEasyDefaults.WebhookSecretLength);
            // Passing storeId > 0 as the override flag saves the secret for the current store in a
            // store scope, or to the default scope otherwise.
            await _settingService.SaveSettingOverridablePerStoreAsync(netsEasyCheckoutSettings, x => x.WebhookSecret, storeId > 0, storeId, false);
            // Both caches are cleared because the save above deferred cache clearing.
            await _settingService.ClearCacheAsync();
            await _staticCacheManager.RemoveAsync(NopSettingsDefaults.SettingsAllAsDictionaryCacheKey);

            // Log change
            await AddDebugInfo($"Debug: Webhook secret regenerated (storeId={storeId}).");

            // Save successful
            _notificationService.SuccessNotification(await GetResourceAsync("NetsEasyCheckout.RegenerateWebhookSecret.Success"));

            // Redirecting makes the GET action load and show the new secret.
            return RedirectToConfigure();
        }

        /// <summary>
        /// Tests the connection to Nets Easy.
        /// </summary>
        /// <param name="model"></param>
        [HttpPost, ActionName("Configure")]
        [FormValueRequired("testconnection")]
        [CheckPermission(StandardPermission.Configuration.MANAGE_PAYMENT_METHODS)]
        public async Task<IActionResult> TestConnection(ConfigurationModel model)
        {
            var storeId = await _storeContext.GetActiveStoreScopeConfigurationAsync();
            // The connection is tested with the stored settings, so form changes that have not
            // been saved are not tested.
            var netsEasyCheckoutSettings = await _settingService.LoadSettingAsync<NetsEasyCheckoutSettings>(storeId);

            // Check secret key
            if (string.IsNullOrWhiteSpace(_netsEasyPaymentManager.GetSecretKey(netsEasyCheckoutSettings)))
            {
                _notificationService.ErrorNotification(await _localizationService.GetResourceAsync("NetsEasyCheckout.APIKey.NotSet"));
                return RedirectToConfigure();
            }

            // Test connection
            try
            {
                // Requests a payment with a random GUID; what counts is whether the credentials
                // are accepted, not whether the payment exists.
                await _apiClient.GetPaymentAsync(Guid.NewGuid().ToString(), netsEasyCheckoutSettings);

                _notificationService.SuccessNotification(await GetResourceAsync("NetsEasyCheckout.Connection.Success"));
            }
            catch (NetsEasyException ex) when (ex.IsNotFound || ex.IsBadRequest)
            {
                // Not-found and bad-request answers count as success, because they show the API
                // accepted the key.
                _notificationService.SuccessNotification(await GetResourceAsync("NetsEasyCheckout.Connection.Success"));
            }
            catch (NetsEasyException ex) when (ex.IsUnauthorized)
            {
                // Unauthorized is treated as an environment mismatch. It is logged with the
                // test-mode flag and shown as its own error rather than the generic failure.
                await _nopLogger.WarningAsync($"Nets Easy Checkout: API test environment mismatch (UseSandbox={_netsEasyPaymentManager.IsTestMode(netsEasyCheckoutSettings)}). {ex.Message}", ex);
                _notificationService.ErrorNotification(await GetResourceAsync("NetsEasyCheckout.Connection.EnvironmentMismatch"));
            }
            catch (Exception exc)
            {
                await _nopLogger.WarningAsync($"Nets Easy Checkout: API unexpected error. {exc.Message}", exc);
                // Any other failure is logged and shown with the exception message inserted into
                // the localized template.
                _notificationService.ErrorNotification(string.Format(await GetResourceAsync("NetsEasyCheckout.Connection.Failed"), exc.Message));
            }
            return RedirectToConfigure();
        }

        #endregion

        #region Nested types

        /// <summary>
        /// Result of the API environment detection.
        /// </summary>
        private enum EnvironmentDetectionResult
        {
            /// <summary>
            /// The key was empty or already prefixed, so no detection ran.
            /// </summary>
            Unchanged = 0,
            /// <summary>
            /// An unprefixed key was accepted by the sandbox and has been given the sandbox prefix.
            /// </summary>
            MissingPrefixDetectedSandbox = 1,
            /// <summary>
            /// An unprefixed key was accepted by the live environment and has been given the live
            /// prefix.
            /// </summary>
            MissingPrefixDetectedLive = 2,
            /// <summary>
            /// Both environments refused an unprefixed key, so it was left as entered.
            /// </summary>
            Unrecognized = 3,
            /// <summary>
            /// A probe failed for a reason other than an authorization answer, so detection stopped
            /// and left the settings unchanged.
            /// </summary>
            ProbeFailed = 4
        }

        #endregion
    }
}
