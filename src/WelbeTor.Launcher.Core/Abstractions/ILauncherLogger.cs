/*
 * Declares an asynchronous, cancellable log write that takes a severity level, a message and an
 * optional exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using WelbeTor.Launcher.Core.Models;

namespace WelbeTor.Launcher.Core.Abstractions;

public interface ILauncherLogger
{
    Task WriteAsync(LogLevel level, string message, Exception? exception = null, CancellationToken cancellationToken = default);
}
