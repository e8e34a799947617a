/*
 * Launch outcome: a started flag, an elevation-requested flag and a message.
 */
namespace WelbeTor.Launcher.Updating.Models;

public sealed record SelfUpdaterLaunchResult(bool Started, bool ElevationRequested, string Message);
