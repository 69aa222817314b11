/*
 * Keeps a string-keyed set of settings groups and a list of groups marked not visible, both
 * replaced together through InitializeSettings.
 */
using System.Collections.Generic;
using System.Configuration;

namespace BRIVANIX
{
    public class BaseSettings
    {
        public Dictionary<string, ApplicationSettingsBase> SettingGroups { get; private set; } = new Dictionary<string, ApplicationSettingsBase>();
        public List<ApplicationSettingsBase> NotVisible { get; private set; } = new List<ApplicationSettingsBase>();

        public void InitializeSettings(Dictionary<string, ApplicationSettingsBase> settingsGroups, List<ApplicationSettingsBase> notEditable)
        {
            // The caller's collections are stored by reference rather than copied, and null
            // arguments are accepted without checks.
            SettingGroups = settingsGroups;
            NotVisible = notEditable;
        }
    }
}
