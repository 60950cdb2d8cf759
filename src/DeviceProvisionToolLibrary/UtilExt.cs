using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Collections.Concurrent;
using System.Net.NetworkInformation;
using Renci.SshNet;
using Microsoft.AspNetCore.Http;
using RestSharp;
using System.Net.Security;

namespace DeviceProvisionToolLibrary
{
    /// <summary>
    /// Util的Extension.
    /// </summary>
    public static class UtilExt
    {
        /// <summary>
        /// ForEach Extension
        /// </summary>
        /// <typeparam name="T"></typeparam>
        /// <param name="sequence"></param>
        /// <param name="func"></param>
        public static void ForEach<T>(this IEnumerable<T> sequence, Action<T> func)
        {
            // Runs func eagerly, enumerating a lazy sequence right here.
            foreach (T item in sequence)
                func(item);
        }

        /// <summary>
        /// The text after the first occurrence of value, or the whole text when it is absent.
        /// </summary>
        public static string StringAfter(this string text, string value)
        {
            int index = text.IndexOf(value, StringComparison.Ordinal);
            // Ordinal match. "key=value".StringAfter("=") gives "value". An empty value matches at
            // 0, so the whole text is returned.
            return index < 0 ? text : text.Substring(index + value.Length);
        }

        /// <summary>
        /// The text before the last match of regex, or the whole text when nothing matches.
        /// </summary>
        public static string StringBeforeLastRegEx(this string text, System.Text.RegularExpressions.Regex regex)
        {
            System.Text.RegularExpressions.MatchCollection matches = regex.Matches(text);
            // With regex \d, "a1b2c" gives "a1b", because the last match "2" is at index 3. With
            // no match, the text is returned unchanged.
            return matches.Count == 0 ? text : text.Substring(0, matches[matches.Count - 1].Index);
        }
    }
}
