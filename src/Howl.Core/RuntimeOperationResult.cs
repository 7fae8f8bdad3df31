/*
 * Operation result holding a delay and a selected flag, defaulting to zero and false.
 */
namespace Howl.Core;

public sealed record RuntimeOperationResult(int Delay = 0, bool Selected = false);
