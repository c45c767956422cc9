/*
 * Caches one UsbExtenderApiClient per device address, each with its own HttpClient and a handler
 * carrying that device's credentials. GetOrCreate returns the cached client while the passed
 * credentials compare equal, and swaps in a new holder when they differ. Replaced holders are
 * queued rather than disposed, so clients already handed out keep working until DisposeAll.
 */
using System.Collections.Concurrent;
using App.Core.Models;

namespace App.Core.Services.Usb;

public class UsbExtenderApiClientFactory : IUsbExtenderApiClientFactory, IDisposable
{
    /// <summary>
    /// Keys compare case-insensitively, so addresses differing only in letter case share one
    /// holder.
    /// </summary>
    private readonly ConcurrentDictionary<string, ClientHolder> _clients = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentQueue<ClientHolder> _replaced = new();

    public IUsbExtenderApiClient GetOrCreate(string deviceIp, DeviceCredentials? credentials = null)
    {
        // Whitespace-only input is rejected too, with ArgumentNullException.
        if (string.IsNullOrWhiteSpace(deviceIp))
        {
            throw new ArgumentNullException(nameof(deviceIp));
        }

        var holder = _clients.GetOrAdd(deviceIp, ip =>
        {
            return CreateHolder(ip, credentials);
        });

        // If credentials changed, recreate the client
        if (Equals(holder.Credentials, credentials))
        {
            return holder.Client;
        }

        // TryUpdate succeeds only if the entry is still the holder read earlier. After a lost race
        // the current entry is reread, and the loop exits if it already has the wanted
        // credentials. It starts over by recursion if the entry was removed.
        do
        {
            var updatedHolder = CreateHolder(deviceIp, credentials);
            if (_clients.TryUpdate(deviceIp, updatedHolder, holder))
            {
                // Callers that already received the old client may still use it, so its HttpClient
                // is kept until DisposeAll.
                _replaced.Enqueue(holder);
                return updatedHolder.Client;
            }

            // Concurrent update happened; dispose the unused holder and retry.
            updatedHolder.Dispose();
            if (!_clients.TryGetValue(deviceIp, out holder))
            {
                return GetOrCreate(deviceIp, credentials);
            }
        }
        while (!Equals(holder.Credentials, credentials));

        return holder.Client;
    }

    public void DisposeForDevice(string deviceIp)
    {
        if (string.IsNullOrWhiteSpace(deviceIp))
        {
            return;
        }

        // Disposed at once, unlike a replaced holder, and any client already handed out for this
        // device uses this same HttpClient.
        if (_clients.TryRemove(deviceIp, out var holder))
        {
            holder.Dispose();
        }
    }

    public void DisposeAll()
    {
        // Keys are copied first so removal does not disturb enumeration; TryRemove means a holder
        // removed concurrently is not disposed again here.
        foreach (var key in _clients.Keys.ToArray())
        {
            if (_clients.TryRemove(key, out var holder))
            {
                holder.Dispose();
            }
        }

        while (_replaced.TryDequeue(out var replaced))
        {
            replaced.Dispose();
        }
    }

    private ClientHolder CreateHolder(string deviceIp, DeviceCredentials? credentials)
    {
        // PreAuthenticate lets the handler send credentials on later requests after the first
        // authentication instead of waiting for a 401 each time.
        var handler = new HttpClientHandler
        {
            PreAuthenticate = true
        };

        if (credentials != null)
        {
            handler.Credentials = new System.Net.NetworkCredential(credentials.Username, credentials.Password);
        }

        // disposeHandler true ties the handler's lifetime to the HttpClient; the 10-second Timeout
        // sits above the client's own 5-second per-request limit.
        var httpClient = new HttpClient(handler, disposeHandler: true)
        {
            Timeout = TimeSpan.FromSeconds(10)
        };

        var client = new UsbExtenderApiClient(httpClient);
        return new ClientHolder(httpClient, client, credentials);
    }

    public void Dispose()
    {
        DisposeAll();
    }

    private sealed class ClientHolder : IDisposable
    {
        public ClientHolder(HttpClient httpClient, IUsbExtenderApiClient client, DeviceCredentials? credentials)
        {
            HttpClient = httpClient;
            Client = client;
            Credentials = credentials;
        }

        public HttpClient HttpClient { get; }

        public IUsbExtenderApiClient Client { get; }

        public DeviceCredentials? Credentials { get; }

        public void Dispose()
        {
            try
            {
                // Errors are swallowed so one failing holder does not stop DisposeAll from
                // disposing the rest.
                HttpClient?.Dispose();
            }
            catch
            {
                // Ignore disposal errors
            }
        }
    }
}
