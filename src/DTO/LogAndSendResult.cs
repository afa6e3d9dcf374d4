/*
 * Reports whether one log was stored, its status, and the package id, which is Guid.Empty when
 * nothing was stored.
 */
namespace Evvovik.LoggingForwarderService.DTO;

public record LogAndSendResult(bool Success, FilterResult FilterResult, Guid PackageId);
