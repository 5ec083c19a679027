/*
 * Derives a machine identifier as a lowercase SHA-256 hex string. It hashes the WMI product UUID
 * when one is present, and otherwise a concatenation of the processor id, the first disk serial
 * and the first non-loopback, non-virtual adapter address. If none of those yield anything, it
 * hashes the machine name. Every query failure is swallowed, so any missing source is simply left
 * out of the hashed input.
 */
using System.Management;
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace TrialGuard;

internal static class HwidGenerator
{
    internal static string Generate()
    {
        var raw = TryGetMotherboardUuid();
        // An empty, whitespace-only or "None" UUID, compared ignoring case, counts as unusable, so
        // the fallback string is hashed instead.
        if (string.IsNullOrWhiteSpace(raw) || raw.Equals("None", StringComparison.OrdinalIgnoreCase))
            raw = GetFallbackString();
        return SHA256Hash(raw);
    }

    private static string? TryGetMotherboardUuid()
    {
        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT UUID FROM Win32_ComputerSystemProduct");
            // Returns on the first row; with no rows, or when any exception is caught, the method
            // yields null.
            foreach (ManagementObject obj in searcher.Get())
                return obj["UUID"]?.ToString();
        }
        catch { }
        return null;
    }

    private static string GetFallbackString()
    {
        var sb = new StringBuilder();

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT ProcessorId FROM Win32_Processor");
            foreach (ManagementObject obj in searcher.Get())
            {
                sb.Append(obj["ProcessorId"]?.ToString());
                break;
            }
        }
        catch { }

        try
        {
            using var searcher = new ManagementObjectSearcher("SELECT SerialNumber FROM Win32_DiskDrive");
            foreach (ManagementObject obj in searcher.Get())
            {
                // Only the first drive's serial is used, with surrounding whitespace trimmed.
                sb.Append(obj["SerialNumber"]?.ToString()?.Trim());
                break;
            }
        }
        catch { }

        try
        {
            foreach (var nic in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (nic.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                // Adapters whose description contains "Virtual" or "Hyper-V" are skipped, so the
                // MAC of the first remaining adapter is appended.
                if (nic.Description.Contains("Virtual", StringComparison.OrdinalIgnoreCase) ||
                    nic.Description.Contains("Hyper-V", StringComparison.OrdinalIgnoreCase)) continue;
                sb.Append(nic.GetPhysicalAddress().ToString());
                break;
            }
        }
        catch { }

        // When all three sources contributed nothing, the machine name becomes the input so the
        // hash still has something to work from.
        return sb.Length > 0 ? sb.ToString() : Environment.MachineName;
    }

    private static string SHA256Hash(string input)
    {
        var bytes = System.Text.Encoding.UTF8.GetBytes(input);
        var hash = SHA256.HashData(bytes);
        return Convert.ToHexString(hash).ToLowerInvariant();
    }
}
