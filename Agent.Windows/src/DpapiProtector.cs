using System.Security.Cryptography;
using Agent.Core;

namespace Agent.Windows;

/// <summary>Protects data with Windows' DPAPI, for the current user only.</summary>
internal sealed class DpapiProtector : IProtector
{
    public byte[] Protect(byte[] data) => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser);

    public byte[] Unprotect(byte[] data) => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser);
}
