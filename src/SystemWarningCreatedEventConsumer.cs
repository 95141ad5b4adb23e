/*
 * Adds the plugin's licence message to the admin system warnings whenever the plugin returns one,
 * with DontEncode set on the warning.
 */
using System.Threading.Tasks;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace MelveVo.Plugin.Payments.NetsEasyCheckout
{
    public class SystemWarningCreatedEventConsumer : IConsumer<SystemWarningCreatedEvent>
    {
        private readonly TestDataPlugin _testDataPlugin;

        public SystemWarningCreatedEventConsumer(TestDataPlugin vsn)
        {
            _testDataPlugin = vsn;
        }

        public async Task HandleEventAsync(SystemWarningCreatedEvent eventMessage)
        {
            var messageAboutLicence = await _testDataPlugin.GetMessageAboutLicenceAsync();
            // A null or empty message means there is nothing to report, so no warning is added.
            if (string.IsNullOrEmpty(messageAboutLicence))
            return;

            // The warning text is prefixed with the plugin's system name.
            eventMessage.SystemWarnings.Add(new SystemWarningModel
            {
                Level = SystemWarningLevel.CopyrightRemovalKey,
                Text = PluginLog.SystemName  +": " + messageAboutLicence,
                DontEncode = true
            });
        }
    }
}
