using System;
using System.Configuration;
using static LightLDAP.Configurations.Settings;
using LightLDAP.Diagnostic;
using Sitecore.Diagnostics;

namespace LightLDAP {
    /// <summary>
    /// Specialized settings property of AD-fetched settings
    /// </summary>
    public class ADSettingsProperty : SettingsProperty {
        /// <summary>
        /// A property counts as directory-backed only when its CustomProviderData value starts with
        /// the "ad" segment before the first pipe.
        /// </summary>
        public static bool IsADProperty(SettingsProperty property) {
            return IsADProperty(property, "ad");
        }

        /// <summary>
        /// Initializes a new instance of the ADSettingsProperty class
        /// </summary>
        /// <param name="property">original property where this fields from</param>        
        public ADSettingsProperty(SettingsProperty property)
            : base(property) {
            ConditionLog.Debug("ADSettingsProperty.ctor - creating AD property {0}", property.Name);
            // Reads the pipe-separated CustomProviderData attribute; an unset value fails the
            // assertion in SetADSpecificFields.
            SetADSpecificFields(Attributes["CustomProviderData"] as string);
        }

        /// <summary>
        /// Gets the type of the AD data.
        /// </summary>
        /// <value>The type of the AD.</value>
        public string ADType { get; private set; }

        /// <summary>
        /// Gets the name of the AD data field.
        /// </summary>
        /// <value>The name of the AD data field.</value>
        public string ADName { get; private set; }

        /// <summary>
        /// Gets the size
        /// </summary>
        public int Size {
            // Size is taken from a freshly built value object for this property, so it depends on
            // ADType, not on any stored value.
            get { return SettingsPropertyValueInstance.GetSettingsPropertyValue(this).Size; }
        }

        /// <summary>
        /// Set fields specified by CustomData attribute
        /// </summary>
        /// <param name="customData">Value of Settings' CustomData attribute</param>
        private void SetADSpecificFields(string customData) {
            Assert.IsNotNullOrEmpty(customData, "The CustomProviderData is not set for this AD property");
            // Expected format is "ad|type|name", for example "ad|boolean|isEnabled" gives ADType
            // "boolean" and ADName "isEnabled".
            string[] parts = customData.Split('|');
            if (parts.Length >= 0) {
                if (parts[0] == "ad") {
                    // A missing type segment defaults to "unicode string"; a missing name segment
                    // falls back to the settings property name.
                    ADType = parts.Length > 1 ? parts[1] : Constants.DefaultPropertyType;
                    ConditionLog.Debug("ADSettingsProperty.SetADSpecificFields - adType is set to {0}", ADType);
                    // When the first segment is not "ad", ADType and ADName both stay null.
                    ADName = parts.Length > 2 ? parts[2] : Name;
                    ConditionLog.Debug("ADSettingsProperty.SetADSpecificFields - adName is set to {0}", ADName);
                }
            }
        }

        /// <summary>
        /// Only the first pipe-separated segment is compared, case-sensitively, with providerName.
        /// </summary>
        private static bool IsADProperty(SettingsProperty property, string providerName) {
            string customProviderData = property.Attributes["CustomProviderData"] as string;
            // Properties without CustomProviderData are treated as ordinary, not directory-backed.
            if (string.IsNullOrEmpty(customProviderData)) {
                ConditionLog.Debug("ADSettingsProperty.IsADProperty - {0} is not AD property", property.Name);
                return false;
            } else {
                string[] attributes = customProviderData.Split('|');
                if (attributes.Length >= 0) {
                    if (attributes[0] == providerName) {
                        ConditionLog.Debug("ADSettingsProperty.IsADProperty - {0} is AD property", property.Name);
                        return true;
                    }
                }

                ConditionLog.Debug("ADSettingsProperty.IsADProperty - {0} is not AD property", property.Name);
                return false;
            }

        }
    }
}
