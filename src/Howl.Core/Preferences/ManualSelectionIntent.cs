/*
 * Carries one captured manual selection: its scope, target, locality and sequence number.
 */
namespace Howl.Core;

public sealed record ManualSelectionIntent(SelectionIntentScope Scope, string Target, bool IsLocal, long Sequence);
