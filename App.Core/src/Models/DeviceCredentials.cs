namespace App.Core.Models;

/// <summary>
/// Login for a device's CGI. A record, so the client factory's Equals check compares values and
/// keeps the cached client while the same user name and password are passed again.
/// </summary>
public sealed record DeviceCredentials(string Username, string Password);
