/*
 * Checks file names and URLs for transfers and downloads files so they can be resumed, using HTTP
 * range requests, size limits and an optional SHA-256 check. Download runs DownloadOnce up to
 * three times. Each attempt resumes from the partial file, guided by a sidecar ".http" file that
 * holds the URL and its ETag or Last-Modified validator. Commit then moves the finished partial
 * file onto the target and deletes the sidecar. Hash, Space and Size support verification,
 * free-space checks and display.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;

namespace Bravato.Transfers {
public static class TransferIO {
    public static string FileName(string value) {
        if (string.IsNullOrWhiteSpace(value) || value.Length > 180 || value != value.Trim() || value.EndsWith(".")
            || value.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0 || value.Any(char.IsControl) || value == "." || value == "..")
            throw new ArgumentException("请输入有效文件名，不要包含路径或特殊字符");
        // The reserved-name check uses the part before the first dot, so "con.txt" and "com1.log"
        // are rejected too.
        string stem = value.Split('.')[0].TrimEnd().ToUpperInvariant();
        if (new[] { "CON", "PRN", "AUX", "NUL" }.Contains(stem) || Regex.IsMatch(stem, "^(COM|LPT)[1-9]$"))
            throw new ArgumentException("此文件名是 Windows 保留名称");
        return value;
    }
    public static Uri Url(string value) {
        Uri uri;
        if (value == null || value.Length > 4096 || value.Any(char.IsControl) || !Uri.TryCreate(value, UriKind.Absolute, out uri) ||
            !new[] { "http", "https" }.Contains(uri.Scheme) || uri.UserInfo != "" || uri.Fragment != "")
            throw new ArgumentException("下载链接须为 HTTP 或 HTTPS 地址");
        return uri;
    }
    public static bool Hex(string value, int length) { return value != null && value.Length == length && value.All(Uri.IsHexDigit); }
    public static string Hash(string path, CancellationToken token) {
        using (SHA256 sha = SHA256.Create())
        using (FileStream file = File.OpenRead(path)) {
            byte[] buffer = new byte[128 * 1024]; int count;
            // Cancellation is checked after each 128 KB block, so hashing a large file can stop
            // early.
            while ((count = file.Read(buffer, 0, buffer.Length)) > 0) { token.ThrowIfCancellationRequested(); sha.TransformBlock(buffer, 0, count, null, 0); }
            sha.TransformFinalBlock(new byte[0], 0, 0);
            // The result is 64 lowercase hex characters, the form Download compares against sha.
            return BitConverter.ToString(sha.Hash).Replace("-", "").ToLowerInvariant();
        }
    }
    /// <summary>
    /// If the drive is not ready, the check is skipped. Math.Max stops the limit going below zero,
    /// so with 10 MB free any positive request fails.
    /// </summary>
    public static void Space(string path, long additional) {
        DriveInfo drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(path)));
        // Keep 16 MB of headroom beyond the requested space.
        if (drive.IsReady && additional > Math.Max(0, drive.AvailableFreeSpace - 16L * 1024 * 1024))
            throw new IOException("接收磁盘剩余空间不足");
    }
    /// <summary>
    /// Uses binary units, so 1048576 bytes shows as "1.0 MB"; a negative value means the size is
    /// unknown.
    /// </summary>
    public static string Size(long value) {
        if (value < 0) return "未知";
        if (value < 1048576L) return value + " B";
        if (value < 1073741824L) return (value / 1048576.0).ToString("0.0") + " MB";
        return (value / 1073741824.0).ToString("0.00") + " GB";
    }
    public static void Download(string url, string partial, long expected, string sha, CancellationToken token, Action<long,long> progress) {
        Url(url);
        // An expected value of -1 means the size is unknown. An empty sha skips verification;
        // otherwise sha must be 64 hex digits.
        if (expected < -1 || (sha != "" && !Hex(sha, 64))) throw new ArgumentException("文件大小或校验值无效");
        Directory.CreateDirectory(Path.GetDirectoryName(partial));
        // If a partial file already has the expected size, it is hashed before any request is
        // made. On a match, the download is reported complete; otherwise the file is deleted and
        // downloaded again.
        if (expected >= 0 && File.Exists(partial) && new FileInfo(partial).Length == expected && sha != "") {
            if (Hash(partial, token).Equals(sha, StringComparison.OrdinalIgnoreCase)) { if (progress != null) progress(expected, expected); return; }
            File.Delete(partial);
        }
        Exception last = null;
        for (int attempt = 0; attempt < 3; attempt++) {
            token.ThrowIfCancellationRequested();
            try { DownloadOnce(url, partial, expected, sha, token, progress); last = null; break; }
            catch (Exception error) {
                WebException web = error as WebException;
                HttpWebResponse response = web != null ? web.Response as HttpWebResponse : null;
                if (response != null) {
                    using (response) {
                        // A 416 reply means the stored offset cannot be used, so the partial file
                        // and its sidecar are deleted and the next attempt starts from zero.
                        if (response.StatusCode == HttpStatusCode.RequestedRangeNotSatisfiable) {
                            if (File.Exists(partial)) File.Delete(partial); if (File.Exists(partial + ".http")) File.Delete(partial + ".http");
                        }
                    }
                }
                token.ThrowIfCancellationRequested();
                // Only network and IO errors are retried; any other error propagates at once.
                if (!(error is WebException) && !(error is IOException)) throw;
                // The waits between attempts are 1 s and then 2 s. WaitOne returns true only when
                // cancelled, which then throws.
                last = error; if (attempt < 2 && token.WaitHandle.WaitOne(1000 * (attempt + 1))) token.ThrowIfCancellationRequested();
            }
        }
        if (last != null) throw last;
        // On a hash mismatch the file is deleted, so a later transfer starts fresh.
        if (sha != "" && !Hash(partial, token).Equals(sha, StringComparison.OrdinalIgnoreCase)) { File.Delete(partial); throw new InvalidDataException("文件校验失败，请重试传输"); }
    }
    static void DownloadOnce(string url, string partial, long expected, string sha, CancellationToken token, Action<long,long> progress) {
        long offset = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        string meta = partial + ".http"; string validator = "";
        if (File.Exists(meta)) { string[] lines = File.ReadAllLines(meta); if (lines.Length == 2 && lines[0] == url) validator = lines[1]; }
        // Resuming is abandoned when the partial file is longer than expected. It is also
        // abandoned when there is neither a hash nor a stored validator to show the old bytes
        // still match the source.
        if ((expected >= 0 && offset > expected) || (sha == "" && validator == "")) offset = 0;
        // With an unknown size, 16 MB is reserved up front; otherwise only the bytes still to come
        // must fit.
        Space(partial, expected < 0 ? 16L * 1024 * 1024 : Math.Max(0, expected - offset));
        HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url(url));
        request.Timeout = 15000; request.ReadWriteTimeout = 30000; request.KeepAlive = false;
        request.AutomaticDecompression = DecompressionMethods.None;
        // With If-Range, the server sends the whole file as a 200 reply instead of a range once
        // the validator no longer matches.
        if (offset > 0) { request.AddRange(offset); if (validator != "") request.Headers["If-Range"] = validator; }
        // Registering Abort lets cancellation interrupt a blocked GetResponse or Read.
        using (token.Register(request.Abort))
        using (HttpWebResponse response = (HttpWebResponse)request.GetResponse()) {
            if (!new[] { "http", "https" }.Contains(response.ResponseUri.Scheme)) throw new IOException("下载跳转地址无效");
            if (response.StatusCode == HttpStatusCode.PartialContent) {
                Match m = Regex.Match(response.Headers["Content-Range"] ?? "", @"^bytes (\d+)-(\d+)/(\d+|\*)$");
                long start, end, total;
                // A 206 reply must start exactly at offset and run to the last byte. For example,
                // offset 1000 with total 5000 requires "bytes 1000-4999/5000" and a Content-Length
                // of 4000.
                if (!m.Success || !long.TryParse(m.Groups[1].Value, out start) || !long.TryParse(m.Groups[2].Value, out end) ||
                    !long.TryParse(m.Groups[3].Value, out total) || start != offset || end < start || total <= end || end != total - 1 ||
                    response.ContentLength != end - start + 1 || (expected >= 0 && total != expected)) throw new IOException("断点续传响应无效");
            } else if (response.StatusCode == HttpStatusCode.OK) offset = 0;
            else throw new IOException("下载服务返回 " + (int)response.StatusCode);
            // checked makes an overflowing total throw instead of wrapping; -1 means the server
            // gave no length.
            long total2 = response.ContentLength < 0 ? -1 : checked(offset + response.ContentLength);
            if (expected >= 0 && total2 >= 0 && total2 != expected) throw new IOException("下载文件大小与任务不一致");
            if (total2 >= 0) Space(partial, Math.Max(0, total2 - offset));
            string etag = response.Headers["ETag"] ?? "";
            // Weak ETags (W/) are not stored; Last-Modified is used instead, or an empty value if
            // that header is absent.
            string newValidator = etag != "" && !etag.StartsWith("W/", StringComparison.Ordinal) ? etag : (response.Headers["Last-Modified"] ?? "");
            // Without a hash, a changed validator is the only sign that the source changed, so the
            // stale partial file is discarded.
            if (offset > 0 && sha == "" && validator != "" && newValidator != validator) { File.Delete(partial); File.Delete(meta); throw new IOException("源文件已更新，重新下载"); }
            // The sidecar is written before any bytes, so a later attempt can resume against the
            // same validator.
            File.WriteAllLines(meta, new[] { url, newValidator }, System.Text.Encoding.UTF8);
            using (FileStream output = new FileStream(partial, offset > 0 ? FileMode.Open : FileMode.Create, FileAccess.Write, FileShare.Read))
            using (Stream input = response.GetResponseStream()) {
                output.Position = offset; byte[] buffer = new byte[128 * 1024]; int n; long current = offset;
                // Free space is checked again for every 16 MB written, which covers downloads
                // whose total size is unknown.
                long nextReserve = offset + 16L * 1024 * 1024;
                if (progress != null) progress(current, total2);
                while ((n = input.Read(buffer, 0, buffer.Length)) > 0) {
                    token.ThrowIfCancellationRequested(); if (expected >= 0 && current + n > expected) throw new IOException("下载文件超过任务大小");
                    if (current >= nextReserve) { Space(partial, 16L * 1024 * 1024); nextReserve = current + 16L * 1024 * 1024; }
                    output.Write(buffer, 0, n); current += n; if (progress != null) progress(current, total2);
                }
                // Flush(true) forces the data to disk before the size check. A short body throws
                // IOException, which Download retries while keeping the partial file for resuming.
                output.Flush(true); if ((total2 >= 0 && current != total2) || (expected >= 0 && current != expected)) throw new IOException("文件尚未下载完整，正在保留断点");
            }
        }
    }
    public static void Commit(string partial, string target, bool overwrite) {
        if (File.Exists(target)) {
            if (!overwrite) throw new IOException("桌面或目标目录已有同名文件，请改名或勾选覆盖");
            // File.Replace swaps the partial file into an existing target; a plain move handles a
            // new target.
            File.Replace(partial, target, null);
        } else File.Move(partial, target);
        if (File.Exists(partial + ".http")) File.Delete(partial + ".http");
    }
}
}
