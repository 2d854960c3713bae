/*
 * Chooses the ADSettingsPropertyValue subclass for a property from its ADType, the second field of
 * its CustomProviderData. Matching is exact and case-sensitive, so "Boolean" or any unlisted name
 * reaches the default branch and throws ProviderException instead of returning null. Each call
 * builds a new value object bound to the given property, so no value object is shared between
 * calls.
 */
using System.Configuration.Provider;
using LightLDAP.Diagnostic;


namespace LightLDAP {
  public class SettingsPropertyValueFactory : ISettingsPropertyValueFactory {
    /// <summary>
    /// Virtual so a subclass can recognise further AD type names and fall back to this switch for
    /// the four listed here.
    /// </summary>
    public virtual ADSettingsPropertyValue GetSettingsPropertyValue(ADSettingsProperty property) {
      ADSettingsPropertyValue result = null;
      switch (property.ADType) {
        case "unicode string": {
            ConditionLog.Debug("SettingsPropertyValueFactory.GetSettingsPropertyValue - returning string value for a property {0} ({1})", property.Name, property.ADName);
            result = new StringSettingsPropertyValue(property);
          }
          break;
        case "boolean": {
            ConditionLog.Debug("SettingsPropertyValueFactory.GetSettingsPropertyValue - returning boolean value for a property {0} ({1})", property.Name, property.ADName);
            result = new BooleanSettingsPropertyValue(property);
          }
          break;
        case "integer": {
            ConditionLog.Debug("SettingsPropertyValueFactory.GetSettingsPropertyValue - returning integer value for a property {0} ({1})", property.Name, property.ADName);
            result = new IntegerSettingsPropertyValue(property);
          }
          break;
        case "large integer": {
            ConditionLog.Debug("SettingsPropertyValueFactory.GetSettingsPropertyValue - returning large integer value for a property {0} ({1})", property.Name, property.ADName);
            result = new LargeIntegerSettingsPropertyValue(property);
          }
          break;
        // The throw means result is never null when the method returns.
        default: {
            throw new ProviderException("Unknown native type");
          }
      }
      return result;
    }
  }
}
