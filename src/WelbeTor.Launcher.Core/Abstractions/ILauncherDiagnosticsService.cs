/*
 * Declares diagnostics operations: building a bundle whose outcome is reported as a
 * DiagnosticBundleResult, and asynchronously opening the diagnostics directory.
 */
using System.Threading;
using System.Threading.Tasks;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Core.Abstractions;

public interface ILauncherDiagnosticsService
{
    Task<DiagnosticBundleResult> CreateBundleAsync(CancellationToken cancellationToken = default);

    Task OpenDiagnosticsDirectoryAsync(CancellationToken cancellationToken = default);
}
