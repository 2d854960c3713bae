/*
 * Turns an integer AD property value, held either as an int or as numeric text, into a one-element
 * int parameter array.
 */
namespace LightLDAP {
    public class IntegerSettingsPropertyValue : ADSettingsPropertyValue {
        public IntegerSettingsPropertyValue(System.Configuration.SettingsProperty property)
            : base(property) {
        }

        public override object[] ToParamArray() {
            if (PropertyValue is int) {
                return new object[] { (int)PropertyValue };
            } else {
                // Null and the empty string map to 0; other text goes through int.Parse, so "42"
                // gives 42 and "abc" throws FormatException.
                if (PropertyValue == null || PropertyValue is string && string.IsNullOrEmpty((string)PropertyValue)) {
                    return new object[] { 0 };
                } else {
                    return new object[] { int.Parse((string)PropertyValue) };
                }
            }
        }

        /// <summary>
        /// Fixed at four bytes, whatever the value.
        /// </summary>
        public override int Size {
            get { return 4; }
        }
    }
}
