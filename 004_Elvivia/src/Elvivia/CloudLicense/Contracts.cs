/*
 * Declares the licensing contracts: a phase enum, a device-id provider, an identity store whose
 * Load may return null, a cancellable transport that sends a named operation with a string-keyed
 * body, and a clock that reports seconds.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Elvivia.CloudLicense;

public enum LicensePhase
{
    Locked,
    Checking,
    Active,
    TemporaryNetworkFailure,
    Expired,
    Denied,
    ConfigurationMissing,
    Disposed
}

public interface IDeviceIdentityProvider
{
    string GetDeviceId();
}

public interface ILicenseStore
{
    SavedIdentity? Load();
    void Save(SavedIdentity identity);
}

public interface ILicenseTransport : IDisposable
{
    Task<LicenseResponse> SendAsync(
        string operation,
        Dictionary<string, object?> body,
        CancellationToken cancellation);
}

public interface IMonotonicClock
{
    double Seconds { get; }
}
