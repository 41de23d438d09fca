/*
 * Holds a fixed SHA-256 hex digest and declares a disposable handle that exposes a process id and
 * a liveness check.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Win32;
namespace Elvivia.CloudHelpers;
internal static class ParentPin
{
    internal const string Sha256 = "AE38D9E64E4F8609822CA52A831CF7438E7957922E720EFD9F85904F0D488315";
}
internal interface IParentLifetime : IDisposable { int Pid { get; } bool IsAlive(); }
