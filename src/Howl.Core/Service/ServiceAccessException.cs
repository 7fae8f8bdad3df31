namespace Howl.Core;

/// <summary>The service pipe is not served by the trusted Howl service, or this user may not use it.</summary>
public sealed class ServiceAccessException() : UnauthorizedAccessException("The Howl service refused access or could not be verified.");
