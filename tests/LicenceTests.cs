using System.Globalization;
using MelveVo.Plugin.Payments.NetsEasyCheckout;
using Microsoft.Extensions.DependencyInjection;
using Nop.Core.Infrastructure;
using Nop.Services.Configuration;
using Nop.Services.Events;
using Nop.Web.Areas.Admin.Models.Common;

namespace NetsEasyCheckout.Tests;

[Collection("plugin")]
public class LicenceTests
{
    private readonly PluginHost _host;

    public LicenceTests(PluginHost host) => _host = host;

    private sealed class Clock : TimeProvider
    {
        public DateTimeOffset Now { get; set; } = DateTimeOffset.UtcNow;

        public override DateTimeOffset GetUtcNow() => Now;
    }

    /// <summary>A data folder where the plug-in has never run.</summary>
    private INopFileProvider NewMachine() => new NopFileProvider(Path.Combine(_host.FileRoot, Guid.NewGuid().ToString("N")));

    /// <summary>The plug-in's licence check on the given clock and data folder, its other services from the scope.</summary>
    private static TestDataPlugin Licence(IServiceScope scope, Clock clock, INopFileProvider machine) =>
        ActivatorUtilities.CreateInstance<TestDataPlugin>(scope.ServiceProvider, clock, machine);

    private static DateTimeOffset ParseEnd(string end) =>
        DateTimeOffset.ParseExact(end, "yyyy-MM-dd HH:mm 'UTC'", CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal);

    [Fact]
    public async Task NewInstallation_RunsInTrialUntilItsEnd_ThenTrialExpired()
    {
        await InstallLocaleResources.InstallAsync();
        using var scope = await _host.ScopeAsync(new NetsEasyCheckoutSettings());
        var clock = new Clock { Now = new DateTimeOffset(2030, 1, 1, 12, 0, 0, TimeSpan.Zero) };
        var licence = Licence(scope, clock, NewMachine());

        Assert.Equal(LicenseStatus.Unregistered, await licence.GetLicenseStatusAsync());
        Assert.Equal("2030-01-31 12:00 UTC", licence.GetTrialPeriodEnd());
        Assert.Equal("The plugin runs in its trial period, which ends on 2030-01-31 12:00 UTC.", await licence.GetMessageAboutLicenceAsync());

        clock.Now = ParseEnd(licence.GetTrialPeriodEnd()).AddTicks(-1);
        Assert.Equal(LicenseStatus.Unregistered, await licence.GetLicenseStatusAsync());
        clock.Now = clock.Now.AddTicks(1);
        Assert.Equal(LicenseStatus.TrialExpired, await licence.GetLicenseStatusAsync());
        Assert.StartsWith("The trial period ended on 2030-01-31 12:00 UTC.", await licence.GetMessageAboutLicenceAsync());
        Assert.False(licence.HasErrors());
    }

    [Fact]
    public async Task SerialNumber_IsRefusedByTheLicenceServer_StatusStaysUnregisteredOrExpired()
    {
        using var scope = await _host.ScopeAsync(new NetsEasyCheckoutSettings { SerialNumber = "NE-0001-0002-0003" });
        var clock = new Clock();
        var licence = Licence(scope, clock, NewMachine());

        await licence.RefreshRegisterAsync();
        Assert.Equal("The serial number is not registered for this store.", Assert.Single(licence.GetErrors()));
        Assert.Equal(LicenseStatus.Unregistered, await licence.GetLicenseStatusAsync());

        clock.Now = clock.Now.AddDays(TestDataPlugin.TrialDays);
        await licence.RefreshRegisterAsync();
        Assert.Equal(2, licence.GetErrors().Count());
        Assert.Equal(LicenseStatus.TrialExpired, await licence.GetLicenseStatusAsync());
    }

    [Fact]
    public async Task RenewTrial_IsRefused_WithErrorsAndDebugText()
    {
        using var scope = await _host.ScopeAsync(new NetsEasyCheckoutSettings());
        var licence = Licence(scope, new Clock(), NewMachine());
        var end = licence.GetTrialPeriodEnd();

        Assert.False(await licence.RenewTrialPeriodAsync());
        Assert.True(licence.HasErrors());
        Assert.Equal("The trial period of this store cannot be extended.", Assert.Single(licence.GetErrors()));
        Assert.Contains("POST https://licence.melvevo.example/licence/renew -> HTTP 200", licence.GetDebug());
        Assert.Equal(end, licence.GetTrialPeriodEnd());
    }

    [Fact]
    public async Task NoSerialNumberRenewalReinstallOrDate_TurnsTheStatusToRegistered()
    {
        var clock = new Clock();
        var machine = NewMachine();
        var statuses = new List<LicenseStatus>();
        using (var scope = await _host.ScopeAsync(new NetsEasyCheckoutSettings { SerialNumber = "NE-0001-0002-0003" }))
        {
            var licence = Licence(scope, clock, machine);
            await licence.RefreshRegisterAsync();
            await licence.RenewTrialPeriodAsync();
            statuses.Add(await licence.GetLicenseStatusAsync());
        }

        // after the trial: uninstall (texts and settings removed), install again, enter the serial number again
        clock.Now = clock.Now.AddDays(TestDataPlugin.TrialDays);
        await InstallLocaleResources.UnInstallAsync(PluginLog.SystemName);
        await _host.Services.GetRequiredService<ISettingService>().DeleteSettingAsync<NetsEasyCheckoutSettings>();
        await InstallLocaleResources.InstallAsync();
        using (var scope = await _host.ScopeAsync(new NetsEasyCheckoutSettings { SerialNumber = "NE-0001-0002-0003" }))
        {
            var licence = Licence(scope, clock, machine);
            await licence.RefreshRegisterAsync();
            await licence.RenewTrialPeriodAsync();
            statuses.Add(await licence.GetLicenseStatusAsync());

            // a trial start written into the future
            await File.WriteAllTextAsync(machine.MapPath(TestDataPlugin.TrialStartPath), clock.Now.AddDays(5).ToString("O"));
            statuses.Add(await Licence(scope, clock, machine).GetLicenseStatusAsync());
        }

        Assert.Equal(new[] { LicenseStatus.Unregistered, LicenseStatus.TrialExpired, LicenseStatus.TrialExpired }, statuses);
    }
}
