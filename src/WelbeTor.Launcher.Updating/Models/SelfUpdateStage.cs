/*
 * Progress stages for an update check; Checking is the default value, 0.
 */
namespace WelbeTor.Launcher.Updating.Models;

public enum SelfUpdateStage
{
    Checking,
    Downloading,
    VerifyingHash,
    VerifyingSignature,
    ReadingVersion,
    Ready,
    Current
}
