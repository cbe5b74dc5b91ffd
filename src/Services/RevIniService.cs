/*
 * Reads and rewrites the PlayerName= value in the game's rev.ini while keeping the file's byte
 * encoding. Both public methods read the whole file, choose a strict encoding with DetectFormat,
 * decode past any byte-order mark and locate the value with TryFindPlayerName. UpdateNickname
 * splices the new name into the text and re-encodes it with the same preamble. It writes the
 * result to a uniquely named temporary file, backs the old file up as rev.ini.bak, then moves the
 * temporary file over the original. Failures come back as RevIniResult messages rather than
 * exceptions.
 */
using System.IO;
using System.Text;
using CalreRix.KF.Launcher.Models;

namespace CalreRix.KF.Launcher.Services;

public sealed class RevIniService
{
    private const string PlayerNameKey = "PlayerName=";
    private readonly GameRootPaths _paths;

    public RevIniService(GameRootPaths paths) => _paths = paths;

    public RevIniResult ReadNickname()
    {
        if (!File.Exists(_paths.RevIniPath))
            return new RevIniResult(false, string.Empty, "Файл rev.ini не найден в корневой папке игры.");

        try
        {
            var bytes = File.ReadAllBytes(_paths.RevIniPath);
            var format = DetectFormat(bytes);
            // Skipping the preamble bytes keeps a byte-order mark from decoding into a leading
            // character that would stop a PlayerName= key on the first line from matching.
            var text = format.Encoding.GetString(bytes, format.PreambleLength, bytes.Length - format.PreambleLength);
            return TryFindPlayerName(text, out _, out _, out var nickname)
                ? new RevIniResult(true, nickname, "Никнейм загружен из rev.ini.")
                : new RevIniResult(false, string.Empty, "В rev.ini не найдена строка PlayerName=.");
        }
        catch (Exception ex)
        {
            // Any read or strict-decode error ends up here as a failed result with an empty
            // nickname.
            return new RevIniResult(false, string.Empty, "Не удалось прочитать rev.ini: " + ex.Message);
        }
    }

    public RevIniResult UpdateNickname(string nickname)
    {
        // Validation runs before any file access, so a rejected name never touches rev.ini.
        var validationError = ValidateNickname(nickname);
        if (validationError is not null)
            return new RevIniResult(false, nickname, validationError);
        if (!File.Exists(_paths.RevIniPath))
            return new RevIniResult(false, nickname, "Файл rev.ini не найден в корневой папке игры.");

        // Holds the temporary file's path until the move consumes it; the finally block deletes
        // the file while this is still set.
        string? temp = null;
        try
        {
            var bytes = File.ReadAllBytes(_paths.RevIniPath);
            var format = DetectFormat(bytes);
            var text = format.Encoding.GetString(bytes, format.PreambleLength, bytes.Length - format.PreambleLength);
            if (!TryFindPlayerName(text, out var valueStart, out var valueLength, out _))
                return new RevIniResult(false, nickname, "В rev.ini не найдена строка PlayerName=. Файл не изменён.");

            // Only the value span is replaced, so the key, the line ending and all other lines
            // keep their text; for "PlayerName=Old\r\n" the value starts at 11 with length 3,
            // giving "PlayerName=New\r\n".
            var newText = text[..valueStart] + nickname + text[(valueStart + valueLength)..];
            var newBytes = EncodeWithOriginalPreamble(newText, format);
            // CreateNew throws instead of overwriting if a file with that name already exists.
            temp = Path.Combine(_paths.GameRoot, $".rev.ini.{Guid.NewGuid():N}.tmp");
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                stream.Write(newBytes);
                // Flush(true) pushes the new bytes to disk before the original file is replaced.
                stream.Flush(true);
            }

            // The backup is made only after the new content is fully written and replaces any
            // earlier .bak; if the copy fails, rev.ini is left unchanged and the temporary file is
            // removed.
            File.Copy(_paths.RevIniPath, _paths.RevIniPath + ".bak", overwrite: true);
            File.Move(temp, _paths.RevIniPath, overwrite: true);
            temp = null;
            return new RevIniResult(true, nickname, "Никнейм применён. Создана резервная копия rev.ini.bak.");
        }
        catch (EncoderFallbackException)
        {
            // Raised by the strict encoders when a character of the name has no mapping, for
            // example a character outside code page 1251 in a 1251 file.
            return new RevIniResult(false, nickname, "Никнейм содержит символы, которые нельзя сохранить в текущей кодировке rev.ini.");
        }
        catch (UnauthorizedAccessException)
        {
            return new RevIniResult(false, nickname, "Нет прав на запись rev.ini. Проверьте свойства папки игры.");
        }
        catch (Exception ex)
        {
            return new RevIniResult(false, nickname, "Не удалось изменить rev.ini: " + ex.Message);
        }
        finally
        {
            if (temp is not null)
            {
                // Errors during cleanup are swallowed so they cannot replace the result being
                // returned.
                try { File.Delete(temp); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Returns an error message, or null when the name is acceptable; the 32 limit counts UTF-16
    /// chars, and control characters are rejected so a newline cannot split the line into a new
    /// key.
    /// </summary>
    private static string? ValidateNickname(string nickname)
    {
        if (string.IsNullOrWhiteSpace(nickname))
            return "Введите никнейм.";
        if (nickname.Length > 32)
            return "Никнейм не должен превышать 32 символа.";
        if (nickname.Any(char.IsControl))
            return "Никнейм не должен содержать управляющие символы или переносы строк.";
        return null;
    }

    /// <summary>
    /// Scans line by line for the first line that starts exactly with PlayerName= (ordinal,
    /// case-sensitive, no leading whitespace); the value runs to the line end without a trailing
    /// \r. For "A=1\nPlayerName=Bob\r\n" the second line starts at 4, so valueStart is 15 and
    /// valueLength is 3, giving "Bob".
    /// </summary>
    private static bool TryFindPlayerName(string text, out int valueStart, out int valueLength, out string nickname)
    {
        var start = 0;
        // The <= also lets the empty segment after a trailing newline be examined; the loop ends
        // through the break once no newline is left.
        while (start <= text.Length)
        {
            var next = text.IndexOf('\n', start);
            var lineEnd = next >= 0 ? next : text.Length;
            var contentEnd = lineEnd > start && text[lineEnd - 1] == '\r' ? lineEnd - 1 : lineEnd;
            if (contentEnd - start >= PlayerNameKey.Length
                && text.AsSpan(start, PlayerNameKey.Length).Equals(PlayerNameKey.AsSpan(), StringComparison.Ordinal))
            {
                valueStart = start + PlayerNameKey.Length;
                valueLength = contentEnd - valueStart;
                nickname = text.Substring(valueStart, valueLength);
                return true;
            }
            if (next < 0)
                break;
            start = next + 1;
        }

        valueStart = 0;
        valueLength = 0;
        nickname = string.Empty;
        return false;
    }

    /// <summary>
    /// Tries UTF-16 LE with a BOM, then UTF-8 with a BOM, then pure ASCII as code page 1251, then
    /// BOM-less UTF-8 if the bytes decode strictly, and otherwise 1251; every choice throws on
    /// unmappable data.
    /// </summary>
    private static TextFormat DetectFormat(byte[] bytes)
    {
        if (bytes.AsSpan().StartsWith(Encoding.Unicode.Preamble))
            return new TextFormat(new UnicodeEncoding(bigEndian: false, byteOrderMark: true, throwOnInvalidBytes: true), Encoding.Unicode.Preamble.Length);

        if (bytes.AsSpan().StartsWith(Encoding.UTF8.Preamble))
            return new TextFormat(new UTF8Encoding(encoderShouldEmitUTF8Identifier: true, throwOnInvalidBytes: true), Encoding.UTF8.Preamble.Length);

        // Pure ASCII decodes identically under either encoding; choosing 1251 means a later
        // non-ASCII nickname is written in 1251, not UTF-8.
        if (bytes.All(value => value < 128))
            return new TextFormat(Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback), 0);

        // Emits no BOM, matching a file that had none.
        var strictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
        try
        {
            _ = strictUtf8.GetString(bytes);
            return new TextFormat(strictUtf8, 0);
        }
        catch (DecoderFallbackException)
        {
            return new TextFormat(Encoding.GetEncoding(1251, EncoderFallback.ExceptionFallback, DecoderFallback.ExceptionFallback), 0);
        }
    }

    private static byte[] EncodeWithOriginalPreamble(string text, TextFormat format)
    {
        var bytes = format.Encoding.GetBytes(text);
        if (format.PreambleLength == 0)
            return bytes;
        // The encodings DetectFormat builds with the BOM flag return the same mark that was
        // stripped on reading, so it is written back in front.
        var preamble = format.Encoding.GetPreamble();
        var result = new byte[preamble.Length + bytes.Length];
        preamble.CopyTo(result, 0);
        bytes.CopyTo(result, preamble.Length);
        return result;
    }

    /// <summary>
    /// PreambleLength is the number of BOM bytes skipped when decoding; a nonzero value also tells
    /// EncodeWithOriginalPreamble to put the mark back.
    /// </summary>
    private sealed record TextFormat(Encoding Encoding, int PreambleLength);
}
