using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace WelteTra.Agent.Infrastructure;

/// <summary>
/// Thông tin hệ thống và danh tính máy dùng chung cho các thông điệp nhịp tim.
/// Mã máy là dấu vân RIÊNG với phiên bản Agent (SHA-256 rút gọn của MachineGuid).
/// </summary>
public static class AgentInfo
{
    /// <summary>
    /// Full runtime description string, sent as-is rather than parsed into a version number.
    /// </summary>
    public static string OsVersion => RuntimeInformation.OSDescription;

    public static string Architecture => RuntimeInformation.OSArchitecture.ToString().ToLowerInvariant();

    /// <summary>Thời gian máy từ lần khởi động gần nhất (tick đồng hồ hệ thống).</summary>
    public static TimeSpan SystemUptime => TimeSpan.FromMilliseconds(Environment.TickCount64);

    /// <summary>
    /// Drops build metadata after '+', so "1.4.2+a1b2c3" becomes "1.4.2". If the attribute is
    /// missing, the whole chain yields null and falls back to "0.0.0".
    /// </summary>
    public static string Version { get; } =
        typeof(AgentInfo).Assembly
            .GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            .Split('+')[0] ?? "0.0.0";

    /// <summary>
    /// Mã máy ổn định và độc lập Agent: SHA-256 rút gọn của MachineGuid (Windows) hoặc tên máy.
    /// Phải trùng giữa các lần cài lại (MachineGuid giữ nguyên) và đủ ngắn/an toàn để gửi lên server.
    /// </summary>
    public static string MachineId { get; } = ComputeMachineId();

    private static string ComputeMachineId()
    {
        string source = Environment.MachineName;
        // Other platforms keep the machine name, so renaming the host changes the ID there.
        if (OperatingSystem.IsWindows())
        {
            try
            {
                // Registry mặc định là view 32-bit; với Agent build x64 phải mở view 64-bit
                // để cả hai đường chạy cùng cho ra MÃ MÁY GIỐNG NHAU.
                using RegistryKey? key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64)
                    .OpenSubKey(@"SOFTWARE\Microsoft\Cryptography");
                // A missing key or a non-string value leaves the machine name as the source.
                if (key?.GetValue("MachineGuid") is string guid)
                {
                    source = guid;
                }
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException or System.Security.SecurityException or IOException)
            {
                // Không có quyền/đọc lỗi: rơi về dùng tên máy (vẫn ổn định trên cùng máy).
            }
        }

        // The "weltetra:" prefix makes this hash differ from a plain hash of the same GUID.
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes("weltetra:" + source));
        // Keeps only the first 16 of 32 digest bytes, giving 32 lowercase hex characters.
        return Convert.ToHexString(digest, 0, 16).ToLowerInvariant();
    }
}
