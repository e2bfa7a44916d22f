/*
 * Rewrites one key in an INI byte image and returns new bytes, then uses that to update two game
 * configuration files together. SetIniValue detects a byte-order mark, decodes the rest, edits or
 * appends the key inside the named section, and re-encodes with the same mark and line-ending
 * style. Apply validates the choices, chains three edits across Localization.ini and
 * d3d9_proxy.ini, and writes only files whose bytes changed. If writing the proxy file fails, the
 * already written localization file is put back before the error is rethrown.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace Brinevan {
  // Edits single INI values in place, keeping comments, encoding and line endings.
  internal static class GameOptions {
    internal static byte[] SetIniValue(byte[] bytes, string section, string key, string value) {
      int offset = 0;
      Encoding encoding = Encoding.GetEncoding(28591);
      // The UTF-16 little-endian, UTF-16 big-endian and UTF-8 marks are skipped through offset and
      // copied back unchanged at the end; without a mark the bytes are read with code page 28591.
      if (bytes.Length >= 2 && bytes[0] == 0xff && bytes[1] == 0xfe) { encoding = Encoding.Unicode; offset = 2; }
      else if (bytes.Length >= 2 && bytes[0] == 0xfe && bytes[1] == 0xff) { encoding = Encoding.BigEndianUnicode; offset = 2; }
      else if (bytes.Length >= 3 && bytes[0] == 0xef && bytes[1] == 0xbb && bytes[2] == 0xbf) { encoding = new UTF8Encoding(false, true); offset = 3; }
      string text = encoding.GetString(bytes, offset, bytes.Length - offset);
      // A single CRLF anywhere makes every inserted line use CRLF.
      string newline = text.Contains("\r\n") ? "\r\n" : "\n";
      Match header = Regex.Match(text, @"(?im)^[ \t]*\[" + Regex.Escape(section) + @"\][ \t]*\r?$",
          RegexOptions.CultureInvariant);
      if (!header.Success) {
        // A missing section is appended at the end; an empty file with section Renderer, key
        // Backend and value dxvk becomes "[Renderer]\nBackend=dxvk\n".
        text += (text.Length > 0 && !text.EndsWith("\n") ? newline : "") + "[" + section
            + "]" + newline + key + "=" + value + newline;
      } else {
        int start = header.Index + header.Length;
        Match next = Regex.Match(text.Substring(start), @"(?m)^[ \t]*\[");
        // The section body runs from just after its header line to the next line starting with a
        // bracket, or to the end of the text.
        int end = next.Success ? start + next.Index : text.Length;
        string body = text.Substring(start, end - start);
        // Group 1 keeps the key, the equals sign and their spacing, group 2 an inline ';' comment,
        // and group 3 a trailing CR; with value 8, "  Language = 3 ;old\r" becomes "  Language = 8
        // ;old\r".
        Regex setting = new Regex(@"(?im)^([ \t]*" + Regex.Escape(key)
            + @"[ \t]*=[ \t]*)[^;\r\n]*([;][^\r\n]*)?(\r?)$", RegexOptions.CultureInvariant);
        if (setting.IsMatch(body)) {
          // Every matching line in the section is rewritten, and key matching ignores case.
          body = setting.Replace(body, m => m.Groups[1].Value + value
              + (m.Groups[2].Success ? " " + m.Groups[2].Value : "") + m.Groups[3].Value);
        } else {
          // A new key goes at the end of the body, after any blank lines and before the next
          // header.
          body += (body.EndsWith("\n") ? "" : newline) + key + "=" + value + newline;
        }
        text = text.Substring(0, start) + body + text.Substring(end);
      }
      byte[] encoded = encoding.GetBytes(text);
      byte[] result = new byte[offset + encoded.Length];
      Buffer.BlockCopy(bytes, 0, result, 0, offset);
      Buffer.BlockCopy(encoded, 0, result, offset, encoded.Length);
      return result;
    }

    internal static void Apply(string system, string language, string renderer) {
      // Both choices are checked before any file is read or written.
      if (language != "e" && language != "ru") throw new InvalidDataException(Locale.T("Выберите язык игры."));
      if (renderer != "dxvk" && renderer != "native") throw new InvalidDataException(Locale.T("Выберите рендер игры."));
      string localization = Updater.SafePath(system, "Localization.ini");
      string proxy = Updater.SafePath(system, "d3d9_proxy.ini");
      if (!File.Exists(localization)) throw new FileNotFoundException(Locale.T("Не найден Localization.ini. Нажмите «Починить клиент»."));
      byte[] oldText = File.ReadAllBytes(localization);
      byte[] newText = SetIniValue(SetIniValue(oldText, "Russia", "Russia_Code", language),
          "LanguageSet", "Language", "8");
      // A missing proxy file is treated as empty, so the edit creates it with just the Renderer
      // section.
      byte[] oldProxy = File.Exists(proxy) ? File.ReadAllBytes(proxy) : new byte[0];
      byte[] newProxy = SetIniValue(oldProxy, "Renderer", "Backend", renderer);
      // rollback is true only when the localization file really gets written.
      bool rollback = !oldText.SequenceEqual(newText);
      if (rollback) Storage.WriteAtomic(localization, newText);
      try {
        if (!oldProxy.SequenceEqual(newProxy)) Storage.WriteAtomic(proxy, newProxy);
      } catch {
        // This restores the original localization bytes, so the two files are not left with only
        // half of the change.
        if (rollback) Storage.WriteAtomic(localization, oldText);
        throw;
      }
    }
  }
}
