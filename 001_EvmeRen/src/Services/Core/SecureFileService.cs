/*
 * Stores serialized objects encrypted through EncryptionService and reads them back as text or as
 * typed objects. A file is flagged as tampered when its contents will not decrypt or its JSON will
 * not deserialize. The instance remembers the last flagged path, and CouldNotRead compares against
 * it to tell a damaged file from one that could not be opened. Legacy ciphertext found on read is
 * re-encrypted through AtomicWriteAllText, which keeps the previous file as .bak;
 * ReadDecryptedWithBackup falls back to that copy.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using EvmeRen.Helpers;
using EvmeRen.Services.Security;

namespace EvmeRen.Services.Core;

public class SecureFileService
{
    /// <summary>
    /// Set by either ReadSecure overload and cleared only by ResetTamperDetection, so a later
    /// successful read leaves it set.
    /// </summary>
    private bool _tamperDetected = false;
    private string? _tamperedFilePath = null;

    public bool TamperDetected => _tamperDetected;
    public string? TamperedFilePath => _tamperedFilePath;

    public SecureFileService() { }

    public async Task WriteSecure(string path, object jsonPayload)
    {
        try
        {
            byte[] jsonBytes = JsonSerializer.SerializeToUtf8Bytes(jsonPayload, JsonOptionsProvider.Compact);

            // Raw ciphertext bytes, no Base64 text.
            byte[] cipherBytes = EncryptionService.EncryptStableLocalToDiskBytes(jsonBytes);

            // The payload goes to a .tmp file beside the target first, so the destination is
            // untouched until the final swap.
            string tempPath = path + ".tmp";
            await File.WriteAllBytesAsync(tempPath, cipherBytes).ConfigureAwait(false);

            // File.Replace takes an existing destination only, so a brand-new file has to be moved.
            if (File.Exists(path)) File.Replace(tempPath, path, null); else File.Move(tempPath, path);
        }
        catch (Exception ex)
        {
            // Any failure, serialization included, becomes an InvalidOperationException that names
            // the path and carries the cause as its inner exception.
            throw new InvalidOperationException($"Failed to write secure file: {path}", ex);
        }
    }

    
    public async Task<string?> ReadSecure(string path)
    {
        try
        {
            // A missing file returns null without setting the tamper flag.
            if (!File.Exists(path)) return null;

            string fileContent = await File.ReadAllTextAsync(path).ConfigureAwait(false);
            string? decrypted = EncryptionService.DecryptString(fileContent);

            if (decrypted == null)
            {
                // Decryption failed: flag the file as tampered.
                _tamperDetected = true;
                _tamperedFilePath = path;
                return null;
            }

            // Migration errors are ignored: the decrypted text is still returned and the file
            // keeps its legacy form.
            try
            {
                // Only legacy ciphertext gets rewritten in the current format.
                if (EncryptionService.IsLegacyCiphertext(fileContent))
                {
                    string cipher = EncryptionService.EncryptString(decrypted);
                    AtomicWriteAllText(path, cipher);
                }
            }
            catch { }

            return decrypted;
        }
        catch (Exception)
        {
            // Read errors also return null but leave the tamper flag alone, which is what
            // CouldNotRead relies on.
            return null;
        }
    }

  
    public async Task<T?> ReadSecure<T>(string path) where T : class
    {
        string? json = await ReadSecure(path);
        if (json == null) return null;

        try
        {
            // Text that decrypts but isn't valid JSON for T is also flagged as tampered.
            return JsonSerializer.Deserialize<T>(json, JsonOptionsProvider.CaseInsensitive);
        }
        catch (Exception)
        {
            _tamperDetected = true;
            _tamperedFilePath = path;
            return null;
        }
    }

    /// <summary>
    /// After ReadSecure returned null: true when the file is there and was not flagged as tampered,
    /// that is, it could not be read (locked, for example).
    /// </summary>
    public bool CouldNotRead(string path) => File.Exists(path) && _tamperedFilePath != path;

    public bool VerifyFile(string path)
    {
        try
        {
            // A missing file counts as valid; false means the file exists and either fails to
            // decrypt or can't be read.
            if (!File.Exists(path)) return true;

            string content = File.ReadAllText(path);
            string? result = EncryptionService.DecryptString(content);
            return result != null;
        }
        catch (Exception)
        {
            return false;
        }
    }

    public void ResetTamperDetection()
    {
        _tamperDetected = false;
        _tamperedFilePath = null;
    }

    
    public static void AtomicWriteAllText(string path, string content)
    {
        if (string.IsNullOrEmpty(path)) return;
        // On an empty path or halted at-rest writes it returns without writing and without any
        // signal to the caller.
        if (EncryptionService.AtRestWritesHalted) return;
        string tmp = path + ".tmp";
        string bak = path + ".bak";
        var dir = Path.GetDirectoryName(path);
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);

        byte[] data = Encoding.UTF8.GetBytes(content ?? string.Empty);
        // A one-byte buffer with WriteThrough and Flush(true) pushes the bytes to disk before the
        // swap.
        using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None, 1, FileOptions.WriteThrough))
        {
            fs.Write(data, 0, data.Length);
            fs.Flush(flushToDisk: true);
        }

        try
        {
            // The current file is copied to .bak before it is replaced; with no current file, a
            // stale .bak is deleted so it can't be restored later. Backup errors never stop the
            // write.
            if (File.Exists(path)) File.Copy(path, bak, overwrite: true);
            else if (File.Exists(bak)) File.Delete(bak);
        }
        catch { }

        // Overwriting Move replaces the target with the fully written temp file in one step.
        File.Move(tmp, path, overwrite: true);
    }

   
    public static string? ReadDecryptedWithBackup(string path)
    {
        if (string.IsNullOrEmpty(path)) return null;
        try
        {
            // Main file first, then .bak. Empty decrypted text counts as a failure for both, and
            // null means neither could be decrypted.
            if (File.Exists(path))
            {
                string content = File.ReadAllText(path);
                string? output = EncryptionService.DecryptString(content);
                if (!string.IsNullOrEmpty(output)) return output;
            }
        }
        catch { }
        try
        {
            string bak = path + ".bak";
            if (File.Exists(bak))
            {
                string content = File.ReadAllText(bak);
                string? output = EncryptionService.DecryptString(content);
                if (!string.IsNullOrEmpty(output)) return output;
            }
        }
        catch { }
        return null;
    }
}
