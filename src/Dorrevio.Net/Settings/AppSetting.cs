/*
 * Names the configuration keys and reads them from the appSetting section of the YAML file.
 * Callers index with the enum member's ToString text, so member names must exactly match the YAML
 * keys.
 */
using Dorrevio.Net.Utility;

namespace Dorrevio.Net.Settings
{
    public enum WEBSITE_SETTING
    {
        MANAGEMENT_CONSOLE_container_audit_svc_user,
        MANAGEMENT_CONSOLE_container_audit_svc_pwd,
        MANAGEMENT_CONSOLE_db,
        GALLEREL_cloudauth_url,
        GALLEREL_cloudfiles_url,
    }

    public class AppSetting
    {
        public static readonly AppSetting Settings = new AppSetting();

        /// <summary>
        /// Reads through YamlConfManager on every lookup. A missing key or unloaded config fails
        /// instead of returning null.
        /// </summary>
        public string this[string key] => YamlConfManager.GetScalarValue("appSetting", key);
    }
}
