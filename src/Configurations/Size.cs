namespace LightLDAP.Configurations
{

    /// <summary>
    /// Byte sizes for the value types named in each field.
    /// </summary>
    public class Size
    {
        public static readonly int BoolSize = 1;
        public static readonly int DateTimeSize = 8;
        public static readonly int LongSize = 8;
        public static readonly int SecurityIdentifierSize = 28;
    }
}
