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
            foreach (T item in sequence)
                func(item);
        }
    }
}
