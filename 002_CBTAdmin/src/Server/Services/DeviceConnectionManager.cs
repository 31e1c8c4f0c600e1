/*
 * Keeps a two-way in-memory map between SignalR connection ids and device ids. A device can then
 * be reached through its connection, and a closed connection traced back to its device. Each map
 * is a ConcurrentDictionary, but MapDevice and the removals update the two maps in separate steps.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace CBT.Admin.Server.Services;

/// <summary>
/// Tracks SignalR connection ids to device ids for targeted notifications.
/// </summary>
public class DeviceConnectionManager
{
    private readonly ConcurrentDictionary<string, string> _connectionToDevice = new();
    private readonly ConcurrentDictionary<string, string> _deviceToConnection = new();

    public void MapDevice(string connectionId, string deviceId)
    {
        _connectionToDevice[connectionId] = deviceId;
        _deviceToConnection[deviceId] = connectionId;
    }

    public string? RemoveMapping(string connectionId)
    {
        if (_connectionToDevice.TryRemove(connectionId, out var deviceId))
        {
            // The key-and-value overload removes the reverse entry only if it still points at this
            // connection. Closing an older connection therefore keeps the device's newer mapping.
            _deviceToConnection.TryRemove(new KeyValuePair<string, string>(deviceId, connectionId));
            return deviceId;
        }

        return null;
    }

    public string? GetDeviceId(string connectionId)
    {
        return _connectionToDevice.TryGetValue(connectionId, out var deviceId)
            ? deviceId
            : null;
    }

    public string? GetConnectionId(string deviceId)
    {
        return _deviceToConnection.TryGetValue(deviceId, out var connectionId)
            ? connectionId
            : null;
    }

    /// <summary>
    /// Scans the forward map with a case-insensitive match, so it can return several connections,
    /// including older ones that MapDevice has replaced in the reverse map.
    /// </summary>
    public IReadOnlyList<string> GetConnectionIds(string deviceId)
    {
        return _connectionToDevice
            .Where(kvp => string.Equals(kvp.Value, deviceId, StringComparison.OrdinalIgnoreCase))
            .Select(kvp => kvp.Key)
            .ToList();
    }

    public void RemoveDevice(string deviceId)
    {
        if (_deviceToConnection.TryRemove(deviceId, out var connectionId))
        {
            _connectionToDevice.TryRemove(connectionId, out _);
        }
    }
}
