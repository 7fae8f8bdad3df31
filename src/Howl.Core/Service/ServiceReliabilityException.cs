/*
 * Carries a reliability status with the failure; without a message, the text ends with that
 * status.
 */
using System.Text.Json;

namespace Howl.Core;

public sealed class ServiceReliabilityException(ReliabilityStatus status, string message) : InvalidOperationException(message) { public ReliabilityStatus Status { get; } = status;
    public ServiceReliabilityException(ReliabilityStatus status) : this(status, "Service reliability request: " + status) { } }
