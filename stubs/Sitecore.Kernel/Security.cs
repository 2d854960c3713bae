// Stand-in for the host's security accounts and domains (Sitecore.Security): the user wrapper the
// host hands to providers, and the domains listed under <sitecore><domains>.
using System.Web.Security;
using Sitecore.Configuration;

namespace Sitecore.Security.Accounts
{
    public class MembershipUserWrapper : MembershipUser
    {
        public MembershipUser InnerUser { get; }
    }
}

namespace Sitecore.Security.Domains
{
    public class Domain
    {
        /// <summary>
        /// The configured domain of that name, or null.
        /// </summary>
        public static Domain GetDomain(string name)
        {
            var node = ConfigReader.GetConfigNode("domains/domain[@name='" + name + "']");
            return node == null ? null : new Domain();
        }
    }
}
