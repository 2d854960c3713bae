/*
 * Directory kinds with explicit values 0, 1 and 2.
 */
namespace LightLDAP.Data
{
    public enum DirectoryType
    {
        AD = 0,
        ADAM = 1,
        Unknown = 2
    }
}
