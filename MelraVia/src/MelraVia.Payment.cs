/*
 * Derives a 13-character payment code from the machine's hardware UUID and copies it to the
 * clipboard or opens it as a browser link. The UUID reader, clipboard writer and link opener are
 * injected. The parameterless constructor binds them to WMI, Clipboard.SetText and a
 * shell-executed Process.Start. ReadCode produces the code. Send and CopyMark recheck the format
 * of their input before passing it on, and they turn expected platform failures into null or
 * false.
 */
using System;
using System.Diagnostics;
using System.Management;
using System.Security.Cryptography;
using System.Security;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows;

namespace MelraVia
{
    sealed class Payment
    {
        /// <summary>
        /// 32 symbols, one for each 5-bit group of the hash.
        /// </summary>
        const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        const string Prefix = "symetia:payment-id:v1:"; internal const string Site = "https://melravia.symetia.example/";
        const string Link = "https://melravia.symetia.example/#pay=";
        readonly Func<string> uuid;
        readonly Action<string> copy;
        readonly Action<string> open;

        internal Payment() : this(ReadUuid, Clipboard.SetText, uri => Process.Start(new ProcessStartInfo(uri)
            { UseShellExecute = true }))
        {
        }

        internal Payment(Func<string> uuid, Action<string> copy, Action<string> open)
        {
            this.uuid = uuid;
            this.copy = copy;
            this.open = open;
        }

        /// <summary>
        /// Returns the UUID of the first WMI result, or null when the query yields none. The 4 s
        /// timeout bounds a slow WMI query.
        /// </summary>
        static string ReadUuid()
        {
            using (var searcher = new ManagementObjectSearcher(
                "SELECT UUID FROM Win32_ComputerSystemProduct"))
            {
                searcher.Options.Timeout = TimeSpan.FromSeconds(4);
                using (var values = searcher.Get())
                    foreach (var value in values)
                        using (value)
                            return value["UUID"] as string;
            }
            return null;
        }

        internal string ReadCode()
        {
            try
            {
                // Accepts only a 36-character hyphenated GUID that matches its own canonical
                // formatting apart from letter case. The empty and all-ones GUIDs are rejected.
                var value = uuid()?.Trim();
                Guid id;
                if (value?.Length != 36 || !Guid.TryParseExact(value, "D", out id) || id == Guid.Empty ||
                    !string.Equals(value, id.ToString("D"), StringComparison.OrdinalIgnoreCase) ||
                    id.ToString("D") == "ffffffff-ffff-ffff-ffff-ffffffffffff")
                    return null;
                // The hash input is the prefix plus the lowercase canonical form, so the letter
                // case of the reported UUID does not change the code.
                var input = Encoding.ASCII.GetBytes(Prefix + id.ToString("D"));
                using (var sha = SHA256.Create())
                {
                    var hash = sha.ComputeHash(input);
                    Array.Clear(input, 0, input.Length);
                    var characters = new char[13];
                    // Each character takes the next 5 bits of the hash, most significant first, so
                    // 13 characters use the first 65 bits. Example: i = 1 gives start 5, reads
                    // bytes 0–1 as a 16-bit value and shifts right by 6 to keep bits 5–9. i = 12
                    // reads bytes 7–8 with a shift of 7.
                    for (var i = 0; i < characters.Length; i++)
                    {
                        var start = 5 * i;
                        var at = start / 8;
                        var value40 = (hash[at] << 8) | hash[at + 1];
                        characters[i] = Alphabet[(value40 >> (11 - start % 8)) & 0x1F];
                    }
                    Array.Clear(hash, 0, hash.Length);
                    return new string(characters);
                }
            }
            catch (Exception failure) when (failure is ManagementException || failure is COMException ||
                failure is UnauthorizedAccessException || failure is SecurityException ||
                failure is InvalidOperationException || failure is CryptographicException ||
                failure is TimeoutException)
            {
                // Only the listed platform and cryptography failures yield null; other exceptions
                // propagate to the caller.
                return null;
            }
        }

        internal bool Send(string code, bool toBrowser)
        {
            // The code must be 13 characters from Alphabet, the same shape ReadCode produces,
            // before it reaches the link or the clipboard.
            if (code?.Length != 13) return false;
            foreach (var value in code)
                if (Alphabet.IndexOf(value) < 0) return false;
            try
            {
                // For the browser, the code is appended to the payment link's fragment.
                if (toBrowser) open(Link + code);
                else copy(code);
                return true;
            }
            catch (Exception failure) when (failure is COMException || failure is ExternalException ||
                failure is InvalidOperationException || failure is SecurityException ||
                failure is UnauthorizedAccessException)
            {
                return false;
            }
        }

        internal bool CopyMark(string mark)
        {
            // Only exactly 16 uppercase hex digits pass. \A and \z also reject a trailing newline,
            // and null is checked as an empty string.
            if (!Regex.IsMatch(mark ?? "", @"\A[0-9A-F]{16}\z")) return false;
            try
            {
                copy(mark);
                return true;
            }
            catch (Exception failure) when (failure is COMException || failure is ExternalException ||
                failure is InvalidOperationException || failure is SecurityException ||
                failure is UnauthorizedAccessException)
            {
                return false;
            }
        }
    }
}
