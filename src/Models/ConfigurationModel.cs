/*
 * Holds the admin settings form for a payment plugin built on nopCommerce. Each setting is a
 * property backed by an explicit private field, and most are paired with a boolean
 * _OverrideForStore flag that follows nopCommerce's multi-store settings pattern. Dropdown
 * settings keep the chosen value as an int Id next to a SelectList of options. The per-language
 * redirection tip is kept in Locales as ConfigurationLocalizedModel entries. Labels come from the
 * resource keys named in the NopResourceDisplayName attributes, so a key changed here needs a
 * matching resource string.
 */
using System.Collections.Generic;
using Microsoft.AspNetCore.Mvc.Rendering;
using Nop.Web.Framework.Models;
using Nop.Web.Framework.Mvc.ModelBinding;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout.Models
{
    /// <summary>
    /// Because this is a record, value equality compares every private field below, and the
    /// SelectList and Locales members are compared by reference, so two models with equal-looking
    /// lists can still be unequal.
    /// </summary>
    public record ConfigurationModel : BaseNopModel, ILocalizedModel<ConfigurationModel.ConfigurationLocalizedModel>
    {
        #region Fields

        /// <summary>
        /// Store scope the settings were loaded for; the _OverrideForStore flags only have meaning
        /// relative to this value.
        /// </summary>
        int activeStoreScopeConfiguration;
        bool useSandbox;
        /// <summary>
        /// Each OverrideForStore field backs a flag that says whether its setting is held for the
        /// active store rather than shared across stores. Not every setting has one: ApiMode,
        /// WebhookUrl, showDebugInfo, StoreUrl and SerialNumber have none.
        /// </summary>
        bool useSandboxOverrideForStore;
        string secretKey;
        bool secretKeyOverrideForStore;
        string checkoutKey;
        bool checkoutKeyOverrideForStore;
        string apiMode;
        string webhookUrl;
        string webhookUrlWarning;
        string webhookSecret;
        bool webhookSecretOverrideForStore;
        /// <summary>
        /// Selected option values: the form posts back only these ints, while the matching
        /// SelectList fields hold the options to render.
        /// </summary>
        int createOrderModeId;
        bool createOrderModeIdOverrideForStore;
        /// <summary>
        /// SelectList has no parameterless constructor, so model binding does not rebuild it from a
        /// post; it must be filled again before the view is shown a second time, or the dropdown
        /// renders with no options.
        /// </summary>
        private SelectList createOrderModeValues;
        int integrationTypeId;
        bool integrationTypeIdOverrideForStore;
        private SelectList integrationTypeValues;
        int transactModeId;
        bool transactModeIdOverrideForStore;
        private SelectList transactModeValues;
        string termsUrlWarning;
        bool supportMultiCurrency;
        bool supportMultiCurrencyOverrideForStore;
        string currencyWarning;
        bool skipPaymentInfo;
        bool skipPaymentInfoOverrideForStore;
        string redirectionTip;
        bool redirectionTipOverrideForStore;
        decimal additionalFee;
        bool additionalFeeOverrideForStore;
        bool additionalFeePercentage;
        bool additionalFeePercentageOverrideForStore;
        /// <summary>
        /// Named with a Value suffix because C# does not allow a field and a property of the same
        /// name in one type, and the property uses the lowercase name showDebugInfo.
        /// </summary>
        bool showDebugInfoValue;
        string storeUrl;
        string serialNumber;
        LicenseStatus licenseStatus;
        string trialPeriodEnd;

        /// <summary>
        /// Null until the constructor assigns an empty list.
        /// </summary>
        IList<ConfigurationLocalizedModel> locales;
        #endregion

        #region Ctor

        /// <summary>
        /// Gives Locales an empty list so per-language entries can be added or iterated without a
        /// null check; assigning null to Locales later removes that guarantee.
        /// </summary>
        public ConfigurationModel()
        {
            Locales = new List<ConfigurationLocalizedModel>();
        }

        #endregion

        #region Properties

        public int ActiveStoreScopeConfiguration
        {
            get { return activeStoreScopeConfiguration; }
            set { activeStoreScopeConfiguration = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.UseSandbox")]
        public bool UseSandbox
        {
            get { return useSandbox; }
            set { useSandbox = value; }
        }
        /// <summary>
        /// Bound by name from the posted form, so the property name with its underscore must match
        /// the view's field name exactly; the same holds for every _OverrideForStore property.
        /// </summary>
        public bool UseSandbox_OverrideForStore
        {
            get { return useSandboxOverrideForStore; }
            set { useSandboxOverrideForStore = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SecretKey")]
        public string SecretKey
        {
            get { return secretKey; }
            set { secretKey = value; }
        }
        public bool SecretKey_OverrideForStore
        {
            get { return secretKeyOverrideForStore; }
            set { secretKeyOverrideForStore = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.CheckoutKey")]
        public string CheckoutKey
        {
            get { return checkoutKey; }
            set { checkoutKey = value; }
        }
        public bool CheckoutKey_OverrideForStore
        {
            get { return checkoutKeyOverrideForStore; }
            set { checkoutKeyOverrideForStore = value; }
        }

        /// <summary>
        /// Carries no display-name attribute, so no localized label is attached through the model;
        /// the same is true of the warning texts, LicenseStatus and TrialPeriodEnd.
        /// </summary>
        public string ApiMode
        {
            get { return apiMode; }
            set { apiMode = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.WebhookUrl")]
        public string WebhookUrl
        {
            get { return webhookUrl; }
            set { webhookUrl = value; }
        }

        /// <summary>
        /// Plain string with no validation attribute, so null, empty and any other text all bind
        /// without error; TermsUrlWarning and CurrencyWarning behave the same way.
        /// </summary>
        public string WebhookUrlWarning
        {
            get { return webhookUrlWarning; }
            set { webhookUrlWarning = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.WebhookSecret")]
        public string WebhookSecret
        {
            get { return webhookSecret; }
            set { webhookSecret = value; }
        }
        public bool WebhookSecret_OverrideForStore
        {
            get { return webhookSecretOverrideForStore; }
            set { webhookSecretOverrideForStore = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.CreateOrderMode")]
        public int CreateOrderModeId
        {
            get { return createOrderModeId; }
            set { createOrderModeId = value; }
        }

        public bool CreateOrderModeId_OverrideForStore
        {
            get { return createOrderModeIdOverrideForStore; }
            set { createOrderModeIdOverrideForStore = value; }
        }

        public SelectList CreateOrderModeValues
        {
            get { return createOrderModeValues; }
            set { createOrderModeValues = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.IntegrationType")]
        public int IntegrationTypeId
        {
            get { return integrationTypeId; }
            set { integrationTypeId = value; }
        }
        public bool IntegrationTypeId_OverrideForStore
        {
            get { return integrationTypeIdOverrideForStore; }
            set { integrationTypeIdOverrideForStore = value; }
        }
        public SelectList IntegrationTypeValues
        {
            get { return integrationTypeValues; }
            set { integrationTypeValues = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.TransactMode")]
        public int TransactModeId
        {
            get { return transactModeId; }
            set { transactModeId = value; }
        }
        public bool TransactModeId_OverrideForStore
        {
            get { return transactModeIdOverrideForStore; }
            set { transactModeIdOverrideForStore = value; }
        }

        public SelectList TransactModeValues
        {
            get { return transactModeValues; }
            set { transactModeValues = value; }
        }

        public string TermsUrlWarning
        {
            get { return termsUrlWarning; }
            set { termsUrlWarning = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SupportMultiCurrency")]
        public bool SupportMultiCurrency
        {
            get { return supportMultiCurrency; }
            set { supportMultiCurrency = value; }
        }
        public bool SupportMultiCurrency_OverrideForStore
        {
            get { return supportMultiCurrencyOverrideForStore; }
            set { supportMultiCurrencyOverrideForStore = value; }
        }

        public string CurrencyWarning
        {
            get { return currencyWarning; }
            set { currencyWarning = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SkipPaymentInfo")]
        public bool SkipPaymentInfo
        {
            get { return skipPaymentInfo; }
            set { skipPaymentInfo = value; }
        }
        public bool SkipPaymentInfo_OverrideForStore
        {
            get { return skipPaymentInfoOverrideForStore; }
            set { skipPaymentInfoOverrideForStore = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.RedirectionTip")]
        public string RedirectionTip
        {
            get { return redirectionTip; }
            set { redirectionTip = value; }
        }
        public bool RedirectionTip_OverrideForStore
        {
            get { return redirectionTipOverrideForStore; }
            set { redirectionTipOverrideForStore = value; }
        }

        /// <summary>
        /// No range attribute is applied, so zero and negative amounts bind and pass through
        /// unchanged.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.AdditionalFee")]
        public decimal AdditionalFee
        {
            get { return additionalFee; }
            set { additionalFee = value; }
        }
        public bool AdditionalFee_OverrideForStore
        {
            get { return additionalFeeOverrideForStore; }
            set { additionalFeeOverrideForStore = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.AdditionalFeePercentage")]
        public bool AdditionalFeePercentage
        {
            get { return additionalFeePercentage; }
            set { additionalFeePercentage = value; }
        }
        public bool AdditionalFeePercentage_OverrideForStore
        {
            get { return additionalFeePercentageOverrideForStore; }
            set { additionalFeePercentageOverrideForStore = value; }
        }

        /// <summary>
        /// The resource key keeps the lowercase spelling of the property, but the two are
        /// independent strings, so renaming one does not update the other.
        /// </summary>
        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.showDebugInfo")]
        public bool showDebugInfo
        {
            get { return showDebugInfoValue; }
            set { showDebugInfoValue = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.StoreUrl")]
        public string StoreUrl
        {
            get { return storeUrl; }
            set { storeUrl = value; }
        }

        [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.SerialNumber")]
        public string SerialNumber
        {
            get { return serialNumber; }
            set { serialNumber = value; }
        }

        public LicenseStatus LicenseStatus
        {
            get { return licenseStatus; }
            set { licenseStatus = value; }
        }

        /// <summary>
        /// Kept as text rather than a date, so its format is whatever the assigning code produced
        /// and nothing here parses or checks it.
        /// </summary>
        public string TrialPeriodEnd
        {
            get { return trialPeriodEnd; }
            set { trialPeriodEnd = value; }
        }

        /// <summary>
        /// Setter replaces the whole list. Model binding fills it from indexed form names such as
        /// Locales[0].RedirectionTip, one entry per index.
        /// </summary>
        public IList<ConfigurationLocalizedModel> Locales
        {
            get { return locales; }
            set { locales = value; }
        }

        #endregion

        #region Nested class

        /// <summary>
        /// One entry per language. It implements ILocalizedLocaleModel so nopCommerce's localized
        /// editors can match entries by LanguageId.
        /// </summary>
        public class ConfigurationLocalizedModel : ILocalizedLocaleModel
        {
            /// <summary>
            /// Identifies the language this entry's RedirectionTip belongs to; nothing here stops
            /// two entries in Locales from sharing an id.
            /// </summary>
            public int LanguageId { get; set; }

            /// <summary>
            /// Uses the same resource key as the store-level RedirectionTip, so the shared field
            /// and each language tab show one label.
            /// </summary>
            [NopResourceDisplayName("Admin.MelveVo.Plugin.Payments.NetsEasyCheckout.RedirectionTip")]
            public string RedirectionTip { get; set; }
        }

        #endregion
    }
}
