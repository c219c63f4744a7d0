using Stubs.Tests;

namespace Scry.Tests;

/// <summary>The settings' Send Diagnostic Report, uploaded to the relay stand-in named by the relay setting.</summary>
public sealed class DiagnosticsTests
{
    [Fact]
    public async Task ReportIsUploadedToTheConfiguredRelayAndItsCodeShown()
    {
        Environment.SetEnvironmentVariable("SCRY_RELAY_URL", new RelayFixture().BaseUrl);
        var (vm, _) = await SettingsTests.SignedInSettingsAsync();

        await vm.SendDiagnosticReportCommand.ExecuteAsync(null);

        Assert.Null(vm.DiagnosticError);
        Assert.Matches("^[A-Z2-9]{8}$", vm.DiagnosticCode);
    }
}
