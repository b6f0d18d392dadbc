namespace UsefulSkills;

/// <summary>
/// What the settings window (BepInEx.ConfigurationManager) reads from a setting's tags: plug-ins carry
/// this class in their own source, and the window finds it by name.
/// </summary>
internal sealed class ConfigurationManagerAttributes
{
    public string Category;
    public string DispName;
    public int? Order;
}
