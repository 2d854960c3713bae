/*
 * Wraps one LDAP search result entry and reads Active Directory attributes from it as strings and
 * numbers. The organizational-unit path and its lower-case form are computed on first access and
 * kept in private fields. Every other property reads the attribute collection again on each call.
 * The notification provider builds one of these per changed entry and uses IsDeleted, USNCreated
 * and USNChanged to classify it.
 */
using LightLDAP.Configurations;
using LightLDAP.Helpers;
using LightLDAP.Utility;
using Sitecore.Diagnostics;
using System;
using System.DirectoryServices.Protocols;

namespace LightLDAP.Data
{

    public class ADResultEntry : CustomResultEntry
    {

        public ADResultEntry(SearchResultEntry entry) : base(entry)
        {
        }

        
        public string FullOUPath
        {
            get
            {
                // An empty result is not cached, so an empty path is recomputed on each read.
                if (string.IsNullOrEmpty(fullOUPath))
                {
                    fullOUPath = LDAPPathUtil.GetFullOUName(DistinguishedName);
                }

                return fullOUPath;
            }
        }

        /// <summary>
        /// Contains is checked first because GetDirectoryAttributeValue throws when the attribute
        /// is missing. A missing attribute therefore reads as not deleted.
        /// </summary>
        public bool IsDeleted => InnerEntry.Attributes.Contains(ObjectAttribute.IsDeleted) && (string)DataHelper.GetDirectoryAttributeValue(InnerEntry, ObjectAttribute.IsDeleted) == "TRUE";
            
        public string this[string property]
        {
            get
            {
                Assert.ArgumentNotNullOrEmpty(property, "property");
                
                // Passing false makes a missing attribute return null instead of throwing, which
                // lets callers fall back with the ?? operator.
                return (string)DataHelper.GetDirectoryAttributeValue(InnerEntry, property, false);
            }
        }

        /// <summary>
        /// This uses the throwing overload, so an entry without lastKnownParent raises
        /// ProviderException here.
        /// </summary>
        public string LastKnowParent => (string)DataHelper.GetDirectoryAttributeValue(InnerEntry, ObjectAttribute.LastKnowParent);

        public string LoweredFullOUPath
        {
            get
            {
                if (string.IsNullOrEmpty(loweredFullOUPath))
                {
                    loweredFullOUPath = FullOUPath.ToLower();
                }

                return loweredFullOUPath;
            }
        }

        public long USNChanged
        {
            get
            {
                string res = (string)DataHelper.GetDirectoryAttributeValue(InnerEntry, ObjectAttribute.USNChanged, false);
                // A missing or empty value reads as 0. A non-numeric string makes long.Parse throw
                // FormatException. USNCreated below follows the same rule.
                return string.IsNullOrEmpty(res) ? 0L : long.Parse(res);
            }
        }

        public long USNCreated
        {
            get
            {
                string res = (string)DataHelper.GetDirectoryAttributeValue(this.InnerEntry, ObjectAttribute.USNCreated, false);
                return string.IsNullOrEmpty(res) ? 0L : long.Parse(res);
            }
        }

        #region Private Fields

        private string fullOUPath;
        private string loweredFullOUPath;
        #endregion
    }
}
