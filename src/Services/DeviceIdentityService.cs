using System.Security.Cryptography;
using System.IO;
using System.Text;
using Microsoft.Win32;

namespace RadialMenuApp.Services;

public sealed record DeviceIdentity(string PrimaryDeviceId, IReadOnlyList<string> AcceptedDeviceIds);

public sealed class DeviceIdentityService
{
    public DeviceIdentity GetIdentity()
    {
        // The machine-name id is also accepted, so a token issued before MachineGuid could be read
        // keeps working.
        var nameId = Hash(Environment.MachineName);
        var machineGuid = ReadMachineGuid();
        var primary = string.IsNullOrWhiteSpace(machineGuid) ? nameId : Hash(machineGuid);
        return new DeviceIdentity(primary, primary == nameId ? [primary] : [primary, nameId]);
    }

    public string GetDeviceName() => Environment.MachineName;

    private static string? ReadMachineGuid()
    {
        if (!OperatingSystem.IsWindows()) return null;
        try
        {
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
            return key?.GetValue("MachineGuid") as string;
        }
        catch (Exception exception) when (exception is System.Security.SecurityException or UnauthorizedAccessException or IOException)
        {
            Log.Warn("MachineGuid could not be read", exception);
            return null;
        }
    }

    private static string Hash(string value) =>
        Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value.Trim().ToUpperInvariant())));
}
