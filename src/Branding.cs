/*
 * Holds the display name and three-part assembly version, with a fallback.
 */
namespace PitchChanger;

static class Branding
{
    public const string Name = "Rottweiler Sound";
    public static string Version => typeof(App).Assembly.GetName().Version?.ToString(3) ?? "0.5.1";
}
