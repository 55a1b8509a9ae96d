namespace Aldania.Framework.Infrastructure.Settings;

/// <summary>
/// Marks a property of a <see cref="SettingsBase"/> as a setting shown to the user.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class SettingAttribute : Attribute
{
}
