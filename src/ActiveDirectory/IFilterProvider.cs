/*
 * Supplies a custom filter string and applies filtering to a request string.
 */
namespace LightLDAP.ActiveDirectory
{
    public interface IFilterProvider
    {
        string CustomFilter { get; }
        string ApplyTo(string request);
    }
}
