/*
 * Immutable records for a stored selection target with its revision, a read result paired with a
 * store status, and a selection intent's scope.
 */
namespace Howl.Core;

public sealed record SelectionPreference(string Target, long Revision);
public sealed record SelectionPreferenceRead(PreferenceStoreStatus Status, SelectionPreference? Preference);

public sealed record SelectionIntentScope(
    string OwnerId,
    string SessionId,
    string ProfileId,
    string Selector,
    long ConfigGeneration,
    long NetworkGeneration,
    long ManualRevision);
