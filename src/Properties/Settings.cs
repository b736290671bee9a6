/*
 * Per-user setting holding the last startup time, reached through the synchronized Default
 * instance. Until a value is saved, it reads as DateTime.MinValue, and changes persist only after
 * Save.
 */
using System;
using System.Configuration;

namespace Brarovo.Front.Api.LoyaltyPosAssistant.Properties
{
    internal sealed class Settings : ApplicationSettingsBase
    {
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting]
        [DefaultSettingValue("0001-01-01T00:00:00")]
        public DateTime LastStartupDateTime
        {
            get => (DateTime)this[nameof(LastStartupDateTime)];
            set => this[nameof(LastStartupDateTime)] = value;
        }
    }
}
