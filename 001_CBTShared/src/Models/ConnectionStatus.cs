/*
 * Three connection outcomes numbered from 1, so zero matches no named member.
 */
namespace CBT.Shared.Models;

public enum ConnectionStatus
{
    Connected = 1,
    Disconnected = 2,
    Failed = 3
}
