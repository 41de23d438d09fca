namespace System.Runtime.CompilerServices
{
    /// <summary>Lets records compile for .NET Framework 4.8.</summary>
    internal static class IsExternalInit { }
}
