using System.Security.Cryptography;
using Microsoft.Extensions.Logging;
using WelteTra.Agent.Core.Abstractions;

namespace WelteTra.Agent.Infrastructure.Updates;

/// <summary>
/// Tải bộ cài cập nhật rồi KIỂM tra SHA-256 so với giá trị manifest công bố.
/// File tải dở/bị sửa bị xóa — bộ cài chỉ được trả về sau khi checksum khớp.
/// </summary>
public sealed class UpdateDownloader
{
    private readonly HttpClient _http;
    private readonly ILogger<UpdateDownloader> _logger;

    public UpdateDownloader(HttpClient http, ILogger<UpdateDownloader> logger)
    {
        _http = http;
        _logger = logger;
    }

    /// <summary>Tải và kiểm tra; trả đường dẫn bộ cài hợp lệ, hoặc null nếu checksum không khớp.</summary>
    public async Task<string?> DownloadAsync(UpdateInfo update, string targetDirectory, CancellationToken ct)
    {
        Directory.CreateDirectory(targetDirectory);

        // Dọn các bộ cài cũ trong thư mục (file đang khóa không xóa được → im lặng).
        foreach (string stale in Directory.EnumerateFiles(targetDirectory, "*.exe"))
        {
            try { File.Delete(stale); }
            catch (IOException) { /* đang được cài: để lần sau */ }
            catch (UnauthorizedAccessException) { /* khóa ACL: vô hại */ }
        }

        // Chuỗi version từ manifest phải lọc trước khi ghép vào đường dẫn.
        string safeVersion = new string(update.Version.Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.').ToArray());
        string file = Path.Combine(targetDirectory, $"WelteTraAgentSetup-{safeVersion}.exe");
        // The download goes to ".part" first, so an interrupted or unverified file never carries
        // the final ".exe" name. File.Create truncates any leftover ".part" file.
        string tmp = file + ".part";

        // Streams the body to disk instead of buffering the whole installer in memory.
        using (HttpResponseMessage res = await _http.GetAsync(update.DownloadUrl, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false))
        {
            res.EnsureSuccessStatusCode();
            await using Stream src = await res.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            await using FileStream dst = File.Create(tmp);
            await src.CopyToAsync(dst, ct).ConfigureAwait(false);
        }

        // Hashing starts only after the write block disposes dst, so every byte has been flushed
        // to disk.
        string actual;
        await using (FileStream rd = File.OpenRead(tmp))
        {
            byte[] hash = await SHA256.HashDataAsync(rd, ct).ConfigureAwait(false);
            actual = Convert.ToHexString(hash);
        }

        // ToHexString returns uppercase, so the comparison ignores case. Trim tolerates whitespace
        // in the manifest value.
        if (!string.Equals(actual, update.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            _logger.LogError("Bộ cài tải về sai mã SHA-256 (mong đợi {Expected}, thực tế {Actual}) — hủy cập nhật",
                update.Sha256, actual);
            File.Delete(tmp);
            return null;
        }

        // Overwrites a previous installer of the same version that could not be deleted earlier.
        File.Move(tmp, file, overwrite: true);
        return file;
    }
}
