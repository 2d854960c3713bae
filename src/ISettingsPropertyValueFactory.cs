namespace LightLDAP {
    /// <summary>
    /// Builds the typed value for a directory-backed profile property.
    /// </summary>
    public interface ISettingsPropertyValueFactory {
        ADSettingsPropertyValue GetSettingsPropertyValue(ADSettingsProperty property);
    }
}
