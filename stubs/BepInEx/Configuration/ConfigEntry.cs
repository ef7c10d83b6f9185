// Stand-in for BepInEx.Configuration's entries: a bound setting with its value, default and description.
using System;

namespace BepInEx.Configuration
{
    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; }
        public ConfigDefinition Definition { get; }
        public ConfigDescription Description { get; }
        public Type SettingType { get; }
        public object DefaultValue { get; }

        public abstract object BoxedValue { get; set; }

        protected internal ConfigEntryBase(ConfigFile configFile, ConfigDefinition definition, Type settingType,
            object defaultValue, ConfigDescription description)
        {
            // Unlike BepInEx, which throws ArgumentNullException for a null config file,
            // definition or setting type, this stub stores them unchecked, and it also skips
            // BepInEx's check that the description's acceptable values match the setting's type.
            ConfigFile = configFile;
            Definition = definition;
            SettingType = settingType;
            Description = description ?? ConfigDescription.Empty;
            DefaultValue = defaultValue;
        }

        public string GetSerializedValue() { return TomlTypeConverter.ConvertToString(BoxedValue, SettingType); }

        public void SetSerializedValue(string value)
        {
            try { BoxedValue = TomlTypeConverter.ConvertToValue(value, SettingType); }
            catch (Exception e)
            {
                Logging.Logger.CreateLogSource("BepInEx").LogWarning(
                    "Config value of setting \"" + Definition + "\" could not be parsed and will be ignored. Reason: "
                    + e.Message + "; Value: " + value);
            }
        }

        protected object ClampValue(object value)
        {
            return Description.AcceptableValues != null ? Description.AcceptableValues.Clamp(value) : value;
        }

        protected void OnSettingChanged(object sender) { ConfigFile.OnSettingChanged(sender, this); }
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T _value;

        public event EventHandler SettingChanged;

        internal ConfigEntry(ConfigFile configFile, ConfigDefinition definition, T defaultValue, ConfigDescription description)
            : base(configFile, definition, typeof(T), defaultValue, description)
        {
            configFile.SettingChanged += (sender, args) =>
            {
                if (args.ChangedSetting == this) SettingChanged?.Invoke(sender, args);
            };
            _value = (T)ClampValue(defaultValue);
        }

        public T Value
        {
            get { return _value; }
            set
            {
                value = (T)ClampValue(value);
                if (Equals(_value, value)) return;
                _value = value;
                OnSettingChanged(this);
            }
        }

        public override object BoxedValue
        {
            get { return Value; }
            set { Value = (T)value; }
        }
    }

    public sealed class SettingChangedEventArgs : EventArgs
    {
        public ConfigEntryBase ChangedSetting { get; }

        public SettingChangedEventArgs(ConfigEntryBase changedSetting) { ChangedSetting = changedSetting; }
    }
}
