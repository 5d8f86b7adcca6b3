/*
 * Holds an immutable identifier and display name pairing for a media application.
 */
namespace PitchChanger;

internal sealed record MediaApp(string Id, string Name);
