/*
 * Holds a Unicode string AD property, turning null into an empty string on assignment and
 * reporting its size as two bytes per character.
 */
using System.Configuration;

namespace LightLDAP {
    public class StringSettingsPropertyValue : ADSettingsPropertyValue {
        public StringSettingsPropertyValue(SettingsProperty property)
            : base(property) {
        }

        public override object PropertyValue {
            get {
                return base.PropertyValue;
            }
            set {
                // Storing "" instead of null means ToParamArray and Size see an empty string after
                // any assignment through this setter.
                if (value == null) {
                    base.PropertyValue = "";
                } else {
                    base.PropertyValue = value;
                }
            }
        }

        public override object[] ToParamArray() {
            // Null or empty yields a single "" element; a non-string stored value makes this cast
            // throw.
            if (string.IsNullOrEmpty((string)this.PropertyValue)) {
                return new object[] { "" };
            } else {
                return new object[] { PropertyValue };
            }
        }

        public override int Size {
            get {
                if (PropertyValue == null) {
                    return 0;
                }
                // Two bytes per character, so "abc" reports 6.
                return ((string)PropertyValue).Length * 2;
            }
        }
    }
}
