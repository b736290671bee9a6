/*
 * Downloads an installer over HTTP in fixed-size Range requests into a ".parts" file next to the
 * target path, and records progress in a ".json" state file after each chunk so an interrupted
 * download can resume. PrepareInstallerAsync first reuses an existing installer if its state and
 * length match the expected signature string and it has an Authenticode signature. Otherwise it
 * deletes that file, runs DownloadAsync, verifies the ".parts" file and renames it to the final
 * path. DownloadAsync loads or resets the saved state, then fetches chunks in a loop, trying each
 * one up to three times through DownloadChunkAsync, which checks the 206 response and its
 * Content-Range before writing. If the total length changes between chunks, both partial files are
 * discarded.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brarovo.Front.Api.LoyaltyPosAssistant.Service.Project;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Service.Pos
{
  public class InstallerDownloader : IInstallerDownloader
  {
    private BrandProfile profile;
    private ILogger<InstallerDownloader> logger;
    private IAuthenticodeVerifier authenticodeVerifier;
    /// <summary>
    /// 4 MiB (4194304 bytes) per Range request.
    /// </summary>
    private const int DownloadChunkSizeBytes = 4194304;
    /// <summary>
    /// Tries per chunk. The first two failures are followed by waits of 2 s and 4 s. A third
    /// failure makes DownloadAsync return false.
    /// </summary>
    private const int DownloadChunkMaxAttempts = 3;
    /// <summary>
    /// The state file is rewritten with these options after every completed chunk.
    /// </summary>
    private static readonly JsonSerializerOptions DownloadStateJsonSerializerOptions = new JsonSerializerOptions()
    {
      WriteIndented = true
    };
    /// <summary>
    /// Each chunk gets its own request, so the 15-minute timeout applies to a single chunk request
    /// and not to the whole download.
    /// </summary>
    private readonly HttpClient installerHttpClient;

    public InstallerDownloader(
      BrandProfile profile,
      ILogger<InstallerDownloader> logger,
      HttpMessageHandler installerHttpMessageHandler,
      IAuthenticodeVerifier authenticodeVerifier)
    {
      this.profile = profile;
      this.logger = logger;
      this.authenticodeVerifier = authenticodeVerifier;
      this.installerHttpClient = new HttpClient(installerHttpMessageHandler)
      {
        Timeout = TimeSpan.FromMinutes(15.0)
      };
    }

    /// <summary>
    /// Default target used when PrepareInstallerAsync receives no installerPath.
    /// </summary>
    internal string GetInstallerPath() => this.profile.InstallerPath;

    /// <summary>
    /// Проверяет, существует ли установщик на диске с той же подписью, что и тот, который ожидается для скачивания.
    /// </summary>
    internal bool IsInstallerReady(string signature, string installerPath)
    {
      // The installer is ready only if the state file next to it has the same signature and a
      // known total equal to the downloaded count, and the file's length equals that total. For
      // example, a state of total 1000 and downloaded 1000 with a 1000-byte file gives true, while
      // a 999-byte file gives false. The state file survives the final rename, so it still
      // describes the completed file.
      InstallerDownloadState state = ReadDownloadState(installerPath + ".json");
      if (state == null || state.Signature != signature || !state.TotalBytes.HasValue || state.TotalBytes.Value != state.DownloadedBytes || !File.Exists(installerPath))
        return false;
      long length = new FileInfo(installerPath).Length;
      return length == state.TotalBytes;
    }

    /// <summary>Скачивает установщик с сервера по нужной ссылке по частям.</summary>
    /// <returns>Путь к загруженному установщику. <c>null</c>, если загрузку не удалось завершить.</returns>
    public async Task<string> PrepareInstallerAsync(
      Uri installerUrl,
      string signature,
      string installerPath = null,
      CancellationToken cancellationToken = default)
    {
      if (installerPath == null)
        installerPath = this.GetInstallerPath();
      string incompleteInstallerPath = installerPath + ".parts";
      string incompleteStatePath = installerPath + ".json";
      // Reuse requires both the state match and an Authenticode signature. If either check fails,
      // the installer is downloaded again.
      if (this.IsInstallerReady(signature, installerPath) && this.authenticodeVerifier.HasAuthenticodeSignature(installerPath))
      {
        this.logger.LogInformation("Existing installer is ready: installerPath={InstallerPath}.", installerPath);
        return installerPath;
      }
      try
      {
        // Removing the old file first keeps the later File.Move from failing because the
        // destination already exists.
        if (File.Exists(installerPath))
          File.Delete(installerPath);
        this.logger.LogInformation("Downloading installer: url={InstallerUrl}.", installerUrl);
        // On a false result the ".parts" and ".json" files are usually kept, so the next call
        // resumes from the saved offset.
        if (!await this.DownloadAsync(installerUrl, signature, installerPath, cancellationToken))
        {
          this.logger.LogError("Download failed: url={InstallerUrl}.", installerUrl);
          return null;
        }
        // The partial file is verified before it gets the final name. On failure both partial
        // files are removed, so the next attempt starts again from byte 0.
        if (!this.authenticodeVerifier.HasAuthenticodeSignature(incompleteInstallerPath))
        {
          File.Delete(incompleteInstallerPath);
          File.Delete(incompleteStatePath);
          this.logger.LogError("File authenticode signature verification failed: path={InstallerPath}.", incompleteInstallerPath);
          return null;
        }
        // Only the data file is renamed. The ".json" file keeps total equal to downloaded, which
        // IsInstallerReady relies on later.
        File.Move(incompleteInstallerPath, installerPath);
        this.logger.LogInformation("Download complete: installerPath={InstallerPath}.", installerPath);
      }
      catch (Exception ex)
      {
        // Failures from deleting, moving or the verifier end up here and give null.
        this.logger.LogError(ex, "Download failed.");
        return null;
      }
      return installerPath;
    }

    /// <summary>
    /// Удаляет временную папку для установщика. Вызывать можно только после того, как установщик уже больше не используется.
    /// </summary>
    public void DeleteInstallerFiles()
    {
      // This removes the whole TempRoot tree, not only the installer and its side files. IO and
      // access errors are only logged; any other exception propagates.
      string tempRoot = this.profile.TempRoot;
      if (!Directory.Exists(tempRoot))
        return;
      try
      {
        Directory.Delete(tempRoot, true);
      }
      catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
      {
        this.logger.LogWarning(ex, "Failed to delete installer temporary directory: {TempRoot}", tempRoot);
      }
    }

    /// <summary>Скачивает файл с помощью дополнительных запросов "Range".</summary>
    /// <returns>Содержит значение true, если установщик загружен во временный файл рядом с destinationPath, и значение false, если загрузка не прошла.</returns>
    internal async Task<bool> DownloadAsync(
      Uri url,
      string signature,
      string destinationPath,
      CancellationToken cancellationToken)
    {
      // These suffixes must match the ones PrepareInstallerAsync and IsInstallerReady use.
      string incompletePath = destinationPath + ".parts";
      string statePath = destinationPath + ".json";
      try
      {
        Directory.CreateDirectory(Path.GetDirectoryName(destinationPath));
        // A null result means the saved files disagree. Both are wiped and the download restarts
        // at offset 0 with an unknown total.
        InstallerDownloadState state = LoadDownloadState(signature, incompletePath, statePath);
        if (state == null)
        {
          DeleteIncompleteInstaller(incompletePath, statePath);
          state = new InstallerDownloadState(signature, null, 0L);
        }
        // Create truncates when starting from zero. Open requires the ".parts" file to exist,
        // which LoadDownloadState has checked; it has also trimmed the file to DownloadedBytes.
        using (FileStream fileStream = new FileStream(incompletePath, state.DownloadedBytes == 0L ? FileMode.Create : FileMode.Open, FileAccess.Write, FileShare.None))
        {
          if (state.DownloadedBytes > 0L)
            this.logger.LogInformation("Resuming installer download: URL {Url}, offset {Offset}", url, state.DownloadedBytes);
          // One 4 MiB buffer is reused for every chunk and attempt.
          byte[] buffer = new byte[DownloadChunkSizeBytes];
          long downloadedBytes = state.DownloadedBytes;
          long? totalBytes = state.TotalBytes;
          // The total is unknown until the first response's Content-Range supplies it. For a
          // 10,000,000-byte file the chunks are 0-4194303, 4194304-8388607 and 8388608-9999999
          // (1,611,392 bytes). A state that is already complete skips the loop and returns true
          // without any request.
          while (!totalBytes.HasValue || downloadedBytes < totalBytes)
          {
            bool downloaded = false;
            for (int attempt = 1; attempt <= DownloadChunkMaxAttempts; ++attempt)
            {
              try
              {
                DownloadChunk chunk = await this.DownloadChunkAsync(url, fileStream, downloadedBytes, totalBytes, buffer, cancellationToken);
                if (!totalBytes.HasValue)
                  totalBytes = chunk.TotalBytes;
                downloadedBytes += chunk.Length;
                // Flushing to disk before the state records the new count means that after a crash
                // the file is never shorter than the state says. LoadDownloadState rejects a file
                // that is shorter.
                fileStream.Flush(true);
                state = new InstallerDownloadState(signature, totalBytes, downloadedBytes);
                File.WriteAllText(statePath, JsonSerializer.Serialize(state, DownloadStateJsonSerializerOptions));
                downloaded = true;
                break;
              }
              catch (InstallerContentChangedException)
              {
                throw;
              }
              catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
              {
                fileStream.SetLength(downloadedBytes);
                this.logger.LogInformation("Installer download cancelled: URL {Url}, offset {Offset}", url, downloadedBytes);
                return false;
              }
              catch (Exception ex)
              {
                // Truncating to the last good offset lets the next attempt rewrite the chunk from
                // the same position. A cancelled Task.Delay escapes to the outer cancellation
                // handler.
                fileStream.SetLength(downloadedBytes);
                // The logged end always adds a full chunk, even when the last chunk is shorter.
                this.logger.LogError(ex, "Installer chunk download failed: URL {Url}, range {Start}-{End}, attempt {Attempt}/{MaxAttempts}", url, downloadedBytes, downloadedBytes + DownloadChunkSizeBytes - 1L, attempt, DownloadChunkMaxAttempts);
                if (attempt < DownloadChunkMaxAttempts)
                {
                  TimeSpan delay = TimeSpan.FromSeconds(attempt * 2);
                  await Task.Delay(delay, cancellationToken);
                }
              }
            }
            // All attempts for this chunk failed. The partial files stay for a later resume.
            if (!downloaded)
              return false;
          }
          return true;
        }
      }
      catch (InstallerContentChangedException ex)
      {
        // Both files are deleted so the next call starts over and learns the new total.
        DeleteIncompleteInstaller(incompletePath, statePath);
        this.logger.LogWarning(ex, "Installer content changed while downloading: URL {Url}, destination {DestinationPath}", url, destinationPath);
        return false;
      }
      catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
      {
        this.logger.LogInformation("Installer download cancelled: URL {Url}", url);
        return false;
      }
      catch (Exception ex)
      {
        this.logger.LogError(ex, "Installer download failed: URL {Url}, destination {DestinationPath}", url, destinationPath);
        return false;
      }
    }

    /// <summary>Скачивает очередную часть установщика и дописывает её в файл, с которым работает закачка.</summary>
    private async Task<DownloadChunk> DownloadChunkAsync(
      Uri url,
      FileStream destination,
      long offset,
      long? expectedTotalBytes,
      byte[] buffer,
      CancellationToken cancellationToken)
    {
      using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Get, url))
      {
        // Inclusive byte range: offset 4194304 requests bytes=4194304-8388607.
        request.Headers.Range = new RangeHeaderValue(offset, offset + DownloadChunkSizeBytes - 1L);
        // Reading only the headers first lets the body be copied in buffer-sized reads instead of
        // being held in memory.
        HttpResponseMessage response = await this.installerHttpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cancellationToken);
        try
        {
          // A 200 response with the full body, from a server that ignored Range, is rejected as
          // well. The exception counts as a retryable chunk failure.
          if (response.StatusCode != HttpStatusCode.PartialContent)
            throw new HttpRequestException(string.Format("Expected HTTP 206 Partial Content, received {0} {1}.", (int) response.StatusCode, response.ReasonPhrase));
          ContentRangeHeaderValue contentRange = response.Content.Headers.ContentRange;
          // The header must start exactly at the requested offset and state both an end and a
          // total length. An unknown total ("*") is refused.
          if (contentRange == null || contentRange.From != offset || !contentRange.To.HasValue || !contentRange.Length.HasValue)
            throw new InvalidDataException("Response must contain a complete Content-Range header.");
          long totalBytes = contentRange.Length.Value;
          // The total recorded from earlier chunks must match. A different length aborts the whole
          // download instead of mixing two files.
          if (expectedTotalBytes.HasValue && expectedTotalBytes.Value != totalBytes)
            throw new InstallerContentChangedException(expectedTotalBytes.Value, totalBytes);
          long chunkLength = contentRange.To.Value - offset + 1L;
          // The end must be exactly where the requested range would stop, or the last byte of the
          // file. For offset 8388608 and total 10,000,000, expectedEnd is 9999999 and chunkLength
          // is 1611392.
          long expectedEnd = Math.Min(offset + DownloadChunkSizeBytes - 1L, totalBytes - 1L);
          if (chunkLength <= 0L || chunkLength > DownloadChunkSizeBytes || contentRange.To.Value != expectedEnd)
            throw new InvalidDataException(string.Format("Unexpected Content-Range: {0}.", contentRange));
          // The position is set explicitly because truncation after a failed attempt may have left
          // it elsewhere.
          destination.Position = offset;
          using (Stream stream = await response.Content.ReadAsStreamAsync())
          {
            int written = 0;
            while (written < chunkLength)
            {
              // Each read is capped at the bytes still owed for this chunk, so extra body data is
              // never written.
              int read = await stream.ReadAsync(buffer, 0, (int) Math.Min(buffer.Length, chunkLength - written), cancellationToken);
              // A body shorter than its Content-Range promises is a retryable failure.
              if (read == 0)
                throw new EndOfStreamException(string.Format("Response ended after {0} of {1} bytes.", written, chunkLength));
              await destination.WriteAsync(buffer, 0, read, cancellationToken);
              written += read;
            }
            return new DownloadChunk(totalBytes, chunkLength);
          }
        }
        finally
        {
          // Disposing in finally covers every validation throw above as well as the normal return.
          response?.Dispose();
        }
      }
    }

    /// <summary>
    /// Returns a fresh zero state when neither file exists, and null when only one exists or they
    /// disagree. With a null total, GetValueOrDefault gives 0, so only a zero download count
    /// passes. Bytes past the recorded count were written after the last state save and are
    /// trimmed: for example, a 9,000,000-byte file with 8,388,608 recorded is cut to 8,388,608.
    /// </summary>
    private static InstallerDownloadState LoadDownloadState(
      string signature,
      string incompletePath,
      string statePath)
    {
      if (!File.Exists(incompletePath) && !File.Exists(statePath))
        return new InstallerDownloadState(signature, null, 0L);
      if (!File.Exists(incompletePath) || !File.Exists(statePath))
        return null;
      InstallerDownloadState state = ReadDownloadState(statePath);
      if (state == null || state.Signature != signature || state.DownloadedBytes < 0L || state.TotalBytes.GetValueOrDefault() < state.DownloadedBytes)
        return null;
      long length = new FileInfo(incompletePath).Length;
      if (length < state.DownloadedBytes)
        return null;
      if (length > state.DownloadedBytes)
      {
        using (FileStream fileStream = new FileStream(incompletePath, FileMode.Open, FileAccess.Write, FileShare.None))
        {
          fileStream.SetLength(state.DownloadedBytes);
        }
      }
      return state;
    }

    /// <summary>
    /// A missing file or malformed JSON gives null. Other read errors propagate to the caller.
    /// </summary>
    private static InstallerDownloadState ReadDownloadState(
      string statePath)
    {
      if (!File.Exists(statePath))
        return null;
      try
      {
        return JsonSerializer.Deserialize<InstallerDownloadState>(File.ReadAllText(statePath));
      }
      catch (JsonException)
      {
        return null;
      }
    }

    /// <summary>
    /// Both the data file and its state file are removed together so they can never disagree.
    /// </summary>
    private static void DeleteIncompleteInstaller(string incompletePath, string statePath)
    {
      if (File.Exists(incompletePath))
        File.Delete(incompletePath);
      if (!File.Exists(statePath))
        return;
      File.Delete(statePath);
    }

    /// <summary>
    /// Total length taken from Content-Range, and the number of bytes actually written for one
    /// chunk.
    /// </summary>
    private sealed class DownloadChunk
    {
      public DownloadChunk(long totalBytes, long length)
      {
        this.TotalBytes = totalBytes;
        this.Length = length;
      }

      public long TotalBytes { get; }

      public long Length { get; }
    }

    /// <summary>
    /// Persisted as the ".json" file. TotalBytes stays null until the first chunk response reports
    /// it.
    /// </summary>
    private sealed class InstallerDownloadState
    {
      public InstallerDownloadState(string signature, long? totalBytes, long downloadedBytes)
      {
        this.Signature = signature;
        this.TotalBytes = totalBytes;
        this.DownloadedBytes = downloadedBytes;
      }

      public string Signature { get; set; }

      public long? TotalBytes { get; set; }

      public long DownloadedBytes { get; set; }
    }

    /// <summary>
    /// Thrown only when Content-Range reports a total different from the recorded one. It is caught
    /// separately, ahead of the general IOException-compatible handlers.
    /// </summary>
    private sealed class InstallerContentChangedException : IOException
    {
      public InstallerContentChangedException(long expectedTotalBytes, long actualTotalBytes)
        : base(string.Format("Installer length changed from {0} to {1}.", expectedTotalBytes, actualTotalBytes))
      {
      }
    }
  }
}
