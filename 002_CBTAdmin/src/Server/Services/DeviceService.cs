/*
 * Persists device registration and presence through IUnitOfWork, modelling presence as IsActive
 * plus a LastSeen timestamp. Registration and heartbeats set IsActive and stamp LastSeen with the
 * current time, while disconnects, forced logouts and the global reset clear both. A device counts
 * as a live session only while it is active and seen within ActiveSessionWindow.
 * GetActiveDeviceForUserAsync feeds the login flow's session-transfer prompt, and
 * ForceLogoutDevicesForUserAsync also detaches devices from their user and returns their ids. Most
 * methods log and swallow errors; registration and the reset rethrow.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CBT.Data.UnitOfWork;
using CBT.Shared.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;

namespace CBT.Admin.Server.Services
{
    public class DeviceService : IDeviceService
    {
        private readonly IUnitOfWork _unitOfWork;
        private readonly ILogger<DeviceService> _logger;
        /// <summary>
        /// A device last seen more than two minutes ago is not reported as an active session, even
        /// if IsActive is still true.
        /// </summary>
        private static readonly TimeSpan ActiveSessionWindow = TimeSpan.FromMinutes(2);

        public DeviceService(IUnitOfWork unitOfWork, ILogger<DeviceService> logger)
        {
            _unitOfWork = unitOfWork;
            _logger = logger;
        }

        /// <summary>
        /// Updates the row matching deviceId or inserts a new one, and returns the entity after
        /// saving. Errors are logged and rethrown to the caller.
        /// </summary>
        public async Task<Device> RegisterOrUpdateDeviceAsync(string deviceId, string machineName, string ipAddress, string? seatNumber = null, int? userId = null)
        {
            try
            {
                _logger.LogInformation("RegisterOrUpdateDeviceAsync called: DeviceId={DeviceId}, MachineName={MachineName}, IPAddress={IPAddress}, SeatNumber={SeatNumber}, UserId={UserId}",
                    deviceId, machineName, ipAddress, seatNumber, userId);

                // No Update call follows, so the edits below reach the database only through
                // SaveChangesAsync on the entity this returns.
                var existingDevice = await _unitOfWork.Devices.FindTrackedAsync(d => d.DeviceId == deviceId);

                if (existingDevice != null)
                {
                    // A stored machine name is only replaced by a non-blank one: stored "LAB-01"
                    // with incoming "" is kept. A blank stored value is overwritten even by null,
                    // which becomes an empty string. IPAddress follows the same rule.
                    if (string.IsNullOrWhiteSpace(existingDevice.MachineName) || !string.IsNullOrWhiteSpace(machineName))
                    {
                        existingDevice.MachineName = machineName ?? string.Empty;
                    }
                    if (string.IsNullOrWhiteSpace(existingDevice.IPAddress) || !string.IsNullOrWhiteSpace(ipAddress))
                    {
                        existingDevice.IPAddress = ipAddress ?? string.Empty;
                    }
                    // The seat number is never cleared here; a blank value leaves the stored one
                    // in place.
                    if (!string.IsNullOrWhiteSpace(seatNumber))
                    {
                        existingDevice.SeatNumber = seatNumber;
                    }
                    existingDevice.LastSeen = DateTime.UtcNow;
                    existingDevice.ModifiedAt = DateTime.UtcNow;
                    existingDevice.IsActive = true;
                    // A null userId keeps any existing owner; only ForceLogoutDevicesForUserAsync
                    // clears it.
                    if (userId.HasValue)
                    {
                        existingDevice.UserId = userId;
                        _logger.LogInformation("Updated device {DeviceId} with UserId: {UserId}", deviceId, userId);
                    }

                    await _unitOfWork.SaveChangesAsync();
                    _logger.LogInformation("Updated device {DeviceId} (MachineName: '{MachineName}', IPAddress: '{IPAddress}', SeatNumber: '{SeatNumber}') - Device ID in DB: {DbId}, UserId: {UserId}",
                        deviceId, existingDevice.MachineName, existingDevice.IPAddress, existingDevice.SeatNumber, existingDevice.Id, existingDevice.UserId);
                    return existingDevice;
                }

                // New rows get RegisteredAt but no ModifiedAt, which is only set on later updates.
                var newDevice = new Device
                {
                    DeviceId = deviceId,
                    MachineName = machineName ?? string.Empty,
                    IPAddress = ipAddress ?? string.Empty,
                    SeatNumber = seatNumber,
                    UserId = userId,
                    IsActive = true,
                    RegisteredAt = DateTime.UtcNow,
                    LastSeen = DateTime.UtcNow
                };

                await _unitOfWork.Devices.AddAsync(newDevice);
                await _unitOfWork.SaveChangesAsync();
                _logger.LogInformation("Registered new device {DeviceId} (MachineName: '{MachineName}', IPAddress: '{IPAddress}', SeatNumber: '{SeatNumber}', UserId: {UserId}) - Device ID in DB: {DbId}",
                    deviceId, newDevice.MachineName, newDevice.IPAddress, newDevice.SeatNumber, newDevice.UserId, newDevice.Id);
                return newDevice;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error registering/updating device {DeviceId}: {Message}", deviceId, ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Heartbeat path: refreshes LastSeen and reactivates the device, keeping it inside
        /// ActiveSessionWindow. An unknown deviceId is only logged, not registered, and errors are
        /// swallowed.
        /// </summary>
        public async Task UpdateDeviceLastSeenAsync(string deviceId)
        {
            try
            {
                var device = await _unitOfWork.Devices.FindTrackedAsync(d => d.DeviceId == deviceId);

                if (device != null)
                {
                    device.LastSeen = DateTime.UtcNow;
                    device.IsActive = true;
                    await _unitOfWork.SaveChangesAsync();
                    _logger.LogDebug("Updated device {DeviceId} LastSeen to {LastSeen}", deviceId, device.LastSeen);
                }
                else
                {
                    _logger.LogWarning("Device {DeviceId} not found for heartbeat update", deviceId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error updating device last seen {DeviceId}", deviceId);
            }
        }

        /// <summary>
        /// Returns null both when no device matches and when the query fails.
        /// </summary>
        public async Task<Device?> GetDeviceByDeviceIdAsync(string deviceId)
        {
            try
            {
                return await _unitOfWork.Devices.FirstOrDefaultAsync(d => d.DeviceId == deviceId);
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving device {DeviceId}", deviceId);
                return null;
            }
        }

        public async Task MarkDeviceDisconnectedAsync(string deviceId)
        {
            try
            {
                var device = await _unitOfWork.Devices.FindTrackedAsync(d => d.DeviceId == deviceId);

                if (device != null)
                {
                    device.IsActive = false;
                    // Clearing LastSeen takes the device out of GetActiveDeviceForUserAsync at
                    // once; UserId is kept.
                    device.LastSeen = null;
                    await _unitOfWork.SaveChangesAsync();
                    _logger.LogInformation("Marked device {DeviceId} as disconnected", deviceId);
                }
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error marking device {DeviceId} as disconnected", deviceId);
            }
        }

        public async Task<Device?> GetActiveDeviceForUserAsync(int userId, string? excludeDeviceId = null)
        {
            try
            {
                var cutoff = DateTime.UtcNow - ActiveSessionWindow;

                // The user, IsActive and LastSeen filter goes to the repository; the exclusion and
                // ordering then run in memory, with a case-insensitive device id match. For
                // example, at 10:05 the cutoff is 10:03, so a device last seen at 10:02:59 is
                // skipped. Of two devices seen at 10:04 and 10:04:30, the later one is returned.
                var activeDevice = (await _unitOfWork.Devices.FindAsync(
                        d => d.UserId == userId
                             && d.IsActive
                             && d.LastSeen.HasValue
                             && d.LastSeen.Value >= cutoff))
                    .Where(d => string.IsNullOrWhiteSpace(excludeDeviceId) ||
                                !string.Equals(d.DeviceId, excludeDeviceId, StringComparison.OrdinalIgnoreCase))
                    .OrderByDescending(d => d.LastSeen)
                    .FirstOrDefault();

                if (activeDevice != null)
                {
                    _logger.LogInformation("Found active device {DeviceId} for user {UserId}",
                        activeDevice.DeviceId, userId);
                }

                return activeDevice;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error retrieving active device for user {UserId}", userId);
                // Callers cannot tell a failed lookup from no active device, since both return
                // null.
                return null;
            }
        }

        /// <summary>
        /// Unlike the active-session lookup, this ignores LastSeen and takes every IsActive device
        /// of the user except excludeDeviceId.
        /// </summary>
        public async Task<IReadOnlyList<string>> ForceLogoutDevicesForUserAsync(int userId, string? excludeDeviceId = null)
        {
            var forcedDeviceIds = new List<string>();

            try
            {
                var existingDevices = await _unitOfWork.Devices.FindAsync(
                    d => d.UserId == userId
                         && d.IsActive
                         && (string.IsNullOrWhiteSpace(excludeDeviceId) ||
                             d.DeviceId.ToLower() != excludeDeviceId.ToLower()));

                foreach (var device in existingDevices)
                {
                    // Each result is fetched again by Id through FindTrackedAsync, so the changes
                    // below are saved by the single SaveChangesAsync after the loop.
                    var trackedDevice = await _unitOfWork.Devices.FindTrackedAsync(d => d.Id == device.Id);
                    if (trackedDevice != null)
                    {
                        forcedDeviceIds.Add(trackedDevice.DeviceId);
                        trackedDevice.IsActive = false;
                        trackedDevice.LastSeen = null;
                        trackedDevice.ModifiedAt = DateTime.UtcNow;
                        // With the user detached, a later heartbeat reactivates the device without
                        // an owner until RegisterOrUpdateDeviceAsync receives a userId.
                        trackedDevice.UserId = null;
                    }
                }

                if (forcedDeviceIds.Count > 0)
                {
                    await _unitOfWork.SaveChangesAsync();
                    _logger.LogInformation("Forced logout on {Count} device(s) for user {UserId}", forcedDeviceIds.Count, userId);
                }
                else
                {
                    _logger.LogInformation("No active devices found to force logout for user {UserId}", userId);
                }
            }
            catch (Exception ex)
            {
                // Errors are logged, not thrown, and the ids gathered before the failure are still
                // returned.
                _logger.LogError(ex, "Error forcing logout for user {UserId}", userId);
            }

            return forcedDeviceIds;
        }

        /// <summary>
        /// Works on the context directly and loads every device into memory. All devices are marked
        /// disconnected but keep their UserId, and errors are rethrown.
        /// </summary>
        public async Task ResetAllConnectionsAsync()
        {
            try
            {
                var context = _unitOfWork.Context;
                var allDevices = await context.Devices.ToListAsync();

                foreach (var device in allDevices)
                {
                    device.IsActive = false;
                    device.LastSeen = null;
                    device.ModifiedAt = DateTime.UtcNow;
                }

                await context.SaveChangesAsync();
                _logger.LogInformation("Reset all device connections to disconnected state");
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Error resetting device connections");
                throw;
            }
        }
    }
}
