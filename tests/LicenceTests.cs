/*
 * Tests the plug-in's licence check through a test subclass built for a given data folder, so each
 * test chooses a machine where the plug-in has or has not run before. The trial start is a file
 * under that folder. Writing it by hand moves an installation into or out of its trial. The serial
 * number comes from the settings saved through the shared host when the scope opens.
 */
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;

namespace NetsEasyCheckout.Tests;

[Collection("plugin")]
public class LicenceTests
{
    private readonly PluginHost _host;

    public LicenceTests(PluginHost host) => _host = host;

    /// <summary>A data folder where the plug-in has never run, or where it recorded its trial as started at the given time.</summary>
    private INopFileProvider Machine(DateTimeOffset? trialStart = null)
    {
        // A fresh GUID-named folder under the host's file root keeps machines from sharing a trial
        // file.
        var machine = new NopFileProvider(Path.Combine(_host.FileRoot, Guid.NewGuid().ToString("N")));
        if (trialStart.HasValue)
            WriteTrialStart(machine, trialStart.Value);
        return machine;
    }

    private static void WriteTrialStart(INopFileProvider machine, DateTimeOffset start)
    {
        var path = machine.MapPath(TestDataPlugin.TrialStartPath);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The round-trip "O" format keeps the offset, so DateTimeOffset.Parse reads the same
        // instant back.
        File.WriteAllText(path, start.ToString("O"));
    }

    /// <summary>The plug-in's licence check on the given data folder, its other services from the scope.</summary>
    private static TestDataPlugin Licence(IServiceScope scope, INopFileProvider machine) =>
        ActivatorUtilities.CreateInstance<TestDataPlugin>(scope.ServiceProvider, machine);

    [Fact]
    public async Task NewInstallation_RunsInTrialUntilItsEnd_ThenTrialExpired()
    {
        // Installs the text resources before any licence message is compared below.
        await InstallLocaleResources.InstallAsync();
        using var scope = await _host.ScopeAsync(new NetsEasyCheckoutSettings());
        var machine = Machine();
        var licence = Licence(scope, machine);

        Assert.Equal(LicenseStatus.Unregistered, await licence.GetLicenseStatusAsync());
        // By this point the first status check has recorded a trial start in the fresh folder, and
        // it is read back here.
        var recorded = DateTimeOffset.Parse(File.ReadAllText(machine.MapPath(TestDataPlugin.TrialStartPath)));
        // The expected end is the recorded start plus TrialDays, converted to UTC and cut to the
        // minute.
        var end = recorded.AddDays(TestDataPlugin.TrialDays).UtcDateTime.ToString("yyyy-MM-dd HH:mm 'UTC'");
        // A second instance on the same folder reports the same end, so the recorded start is
        // reused and not rewritten.
        Assert.Equal(end, Licence(scope, machine).GetTrialPeriodEnd());
        Assert.Equal($"The plugin runs in its trial period, which ends on {end}.", await licence.GetMessageAboutLicenceAsync());

        // an installation 31 days old
        var expired = Licence(scope, Machine(DateTimeOffset.UtcNow.AddDays(-TestDataPlugin.TrialDays - 1)));
        Assert.Equal(LicenseStatus.TrialExpired, await expired.GetLicenseStatusAsync());
        Assert.StartsWith($"The trial period ended on {expired.GetTrialPeriodEnd()}.", await expired.GetMessageAboutLicenceAsync());
        // An expired trial shows up in the status and the message, not as an error.
        Assert.False(expired.HasErrors());
    }

    [Fact]
    public async Task NoSerialNumberRenewalReinstallOrDate_TurnsTheStatusToRegistered()
    {
        // One folder is kept for both scopes, so the trial file survives the uninstall and
        // reinstall.
        var machine = Machine();
        var statuses = new List<LicenseStatus>();
        using (var scope = await _host.ScopeAsync(new NetsEasyCheckoutSettings { SerialNumber = "NE-0001-0002-0003" }))
        {
            var licence = Licence(scope, machine);
            await licence.RefreshRegisterAsync();
            // An unknown serial number leaves exactly one error with this text.
            Assert.Equal("The serial number is not registered for this store.", Assert.Single(licence.GetErrors()));
            // Renewing the trial registers nothing, so the status is still unregistered.
            await licence.RenewTrialPeriodAsync();
            statuses.Add(await licence.GetLicenseStatusAsync());
        }

        // after the trial: uninstall (texts and settings removed), install again, enter the serial number again
        WriteTrialStart(machine, DateTimeOffset.UtcNow.AddDays(-TestDataPlugin.TrialDays - 1));
        // With the trial file backdated past its end, removing the texts and settings and
        // installing again must not start a new trial.
        await InstallLocaleResources.UnInstallAsync(PluginLog.SystemName);
        await _host.Services.GetRequiredService<ISettingService>().DeleteSettingAsync<NetsEasyCheckoutSettings>();
        await InstallLocaleResources.InstallAsync();
        using (var scope = await _host.ScopeAsync(new NetsEasyCheckoutSettings { SerialNumber = "NE-0001-0002-0003" }))
        {
            var licence = Licence(scope, machine);
            await licence.RefreshRegisterAsync();
            await licence.RenewTrialPeriodAsync();
            statuses.Add(await licence.GetLicenseStatusAsync());

            // a trial start written into the future
            WriteTrialStart(machine, DateTimeOffset.UtcNow.AddDays(5));
            // A trial start in the future does not reopen the trial either.
            statuses.Add(await Licence(scope, machine).GetLicenseStatusAsync());
        }

        // Only the first check, made during the trial, is unregistered. Both checks after the
        // reinstall are trial expired.
        Assert.Equal(new[] { LicenseStatus.Unregistered, LicenseStatus.TrialExpired, LicenseStatus.TrialExpired }, statuses);
    }
}
