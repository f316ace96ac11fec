using System.IO;
using System.Security.Cryptography;

namespace DORDEDOR.Utilities;

/// <summary>This PC's id, kept with DPAPI under the current Windows user.</summary>
public static class DeviceHelper
{
    private static readonly DeviceKeyStore Store = new(
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DORDEDOR", "device-key.bin"),
        data => ProtectedData.Protect(data, null, DataProtectionScope.CurrentUser),
        data => ProtectedData.Unprotect(data, null, DataProtectionScope.CurrentUser));

    /// <summary>
    /// The device id, made on first use. Throws <see cref="DeviceKeyUnavailableException"/> when
    /// the stored id can't be read; it is never replaced by a new one.
    /// </summary>
    public static string GetOrCreateDeviceUUID() => Store.GetOrCreate();
}
