/*
 * Shared success payload that the control and info endpoints return.
 */
namespace MagicPacketService.Worker.Models;

public record StatusResponse(bool Status);
