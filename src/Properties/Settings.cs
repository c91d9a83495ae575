/*
 * Supplies the names of PLC variables as application-scoped settings. Each read-only property
 * looks up the setting of its own name through the ApplicationSettingsBase indexer. That indexer
 * takes the value from the application's configuration file when one is set there, and otherwise
 * from the DefaultSettingValue attribute.
 */
using System.Configuration;

namespace AuTor_1.Properties
{
    // Namen der SPS-Variablen im Programm MAIN
    internal sealed class Settings : ApplicationSettingsBase
    {
        /// <summary>
        /// This is one shared instance, created on first use of the class, and all properties are
        /// read through it. ApplicationSettingsBase loads the values on the first access and keeps
        /// them afterwards.
        /// </summary>
        public static Settings Default { get; } = new Settings();

        /// <summary>
        /// The indexer key must equal the property name, because ApplicationSettingsBase finds the
        /// setting through the property that carries the attributes; a different key throws
        /// SettingsPropertyNotFoundException. Application scope makes the value read-only at run
        /// time.
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("Init")] public string InitVar => (string)this["InitVar"];
        [ApplicationScopedSetting, DefaultSettingValue("InitDone")] public string InitDoneVar => (string)this["InitDoneVar"];
        /// <summary>
        /// Unless the configuration file sets a value, each property returns its own name without
        /// the Var suffix; for example, MotorSpeedVar gives "MotorSpeed".
        /// </summary>
        [ApplicationScopedSetting, DefaultSettingValue("MotorSpeed")] public string MotorSpeedVar => (string)this["MotorSpeedVar"];
        [ApplicationScopedSetting, DefaultSettingValue("MotorOverride")] public string MotorOverrideVar => (string)this["MotorOverrideVar"];
        [ApplicationScopedSetting, DefaultSettingValue("HandDrive")] public string HandDriveVar => (string)this["HandDriveVar"];
        [ApplicationScopedSetting, DefaultSettingValue("CControl")] public string CControlVar => (string)this["CControlVar"];
        [ApplicationScopedSetting, DefaultSettingValue("CCalc")] public string CCalcVar => (string)this["CCalcVar"];
        [ApplicationScopedSetting, DefaultSettingValue("TwinCatCalc")] public string TwinCatCalcVar => (string)this["TwinCatCalcVar"];
        [ApplicationScopedSetting, DefaultSettingValue("BallCoord")] public string BallCoordVar => (string)this["BallCoordVar"];
        [ApplicationScopedSetting, DefaultSettingValue("KeeperPos")] public string KeeperPosVar => (string)this["KeeperPosVar"];
        [ApplicationScopedSetting, DefaultSettingValue("KeeperCurrentPos")] public string KeeperCurrentPosVar => (string)this["KeeperCurrentPosVar"];
        [ApplicationScopedSetting, DefaultSettingValue("SaveChanges")] public string SaveChangesVar => (string)this["SaveChangesVar"];
        [ApplicationScopedSetting, DefaultSettingValue("Reset")] public string ResetVar => (string)this["ResetVar"];
        [ApplicationScopedSetting, DefaultSettingValue("GoalCounter1")] public string GoalCounter1Var => (string)this["GoalCounter1Var"];
        [ApplicationScopedSetting, DefaultSettingValue("GoalCounter2")] public string GoalCounter2Var => (string)this["GoalCounter2Var"];
    }
}
