using System.Configuration;

namespace LightLDAP {
    /// <summary>
    /// Base for typed values built for directory-backed properties; ToParamArray and Size describe
    /// the value in its native form.
    /// </summary>
    public abstract class ADSettingsPropertyValue : SettingsPropertyValue {
        public abstract object[] ToParamArray();

        /// <summary>
        /// Returns size of internal value
        /// </summary>
        public abstract int Size { get; }

        /// <summary>
        /// Initializes a new instance of the ADSettingsPropertyValue class
        /// </summary>
        /// <param name="property">Class describing this settings property values</param>
        public ADSettingsPropertyValue(SettingsProperty property)
            : base(property) {
        }

        /// <summary>
        /// Declared virtual here so subclasses can convert values on assignment, such as booleans
        /// stored as "1" or "0".
        /// </summary>
        public virtual object PropertyValue {
            get {
                return base.PropertyValue;
            }
            set {
                base.PropertyValue = value;
            }
        }

        /// <summary>
        /// Reads and writes the default on the shared property description, so a change affects
        /// every value built from that property.
        /// </summary>
        public object DefaultValue {
            get {
                return Property.DefaultValue;
            }
            set {
                Property.DefaultValue = value;
            }
        }
    }
}
