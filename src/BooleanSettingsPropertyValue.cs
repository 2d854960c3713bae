/*
 * Wraps a boolean AD property whose value is kept as the string "1" or "0" and handed out as a
 * bool by ToParamArray.
 */
namespace LightLDAP {
    public class BooleanSettingsPropertyValue : ADSettingsPropertyValue {
        public BooleanSettingsPropertyValue(System.Configuration.SettingsProperty property)
            : base(property) {
        }

        public override object[] ToParamArray() {
            if (PropertyValue is bool) {
                return new object[] { (bool)PropertyValue };
            } else {
                // Any other string, or null, yields false, so "0" and "true" both give false; a
                // stored value that is neither bool nor string makes this cast throw.
                return new object[] { (string)PropertyValue == "1" };
            }
        }

        public override object PropertyValue {
            get {
                return base.PropertyValue;
            }
            set {
                // A bool is stored as "1" or "0", so true is kept as "1" and later read back as
                // true by ToParamArray.
                if (value is bool) {
                    base.PropertyValue = ((bool)value) ? "1" : "0";
                } else {
                    base.PropertyValue = value;
                }
            }
        }

        public override int Size {
            get { return Configurations.Size.BoolSize; }
        }
    }
}
