/*
 * Declares tracking of client machines by string device id: registration, last-seen and disconnect
 * updates, a reset of all connections, and per-user lookup and forced logout, each with an
 * optional device to exclude.
 */
using CBT.Shared.Models;

namespace CBT.Admin.Server.Services;

public interface IDeviceService
{
    Task<Device> RegisterOrUpdateDeviceAsync(string deviceId, string machineName, string ipAddress, string? seatNumber = null, int? userId = null);
    Task UpdateDeviceLastSeenAsync(string deviceId);
    Task<Device?> GetDeviceByDeviceIdAsync(string deviceId);
    Task MarkDeviceDisconnectedAsync(string deviceId);
    Task ResetAllConnectionsAsync();
    Task<Device?> GetActiveDeviceForUserAsync(int userId, string? excludeDeviceId = null);
    Task<IReadOnlyList<string>> ForceLogoutDevicesForUserAsync(int userId, string? excludeDeviceId = null);
}
