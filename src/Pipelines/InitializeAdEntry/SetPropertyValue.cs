/*
 * Pipeline step that writes DefaultValue into the named property of the entry through the ADSI
 * InvokeSet call. PropertyName and DefaultValue are public settable properties.
 */
using Sitecore.Diagnostics;
using Sitecore.StringExtensions;
using System;

namespace LightLDAP.Pipelines.InitializeAdEntry
{

    public class SetPropertyValue
    {
        
        public string DefaultValue { get; set; }

        public string PropertyName { get; set; }

        public void Process(InitializeAdEntryArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            // With no property name the step does nothing. A failed set is only logged, and the
            // pipeline continues to later steps such as CommitChanges.
            if (!string.IsNullOrEmpty(PropertyName))
            {
                try
                {
                    args.DirectoryEntry.InvokeSet(PropertyName, new object[1] { DefaultValue });
                }
                catch (Exception ex)
                {
                    Log.Warn("LDAP: can't set the {0} property.".FormatWith(PropertyName), ex, this);
                }
            }
        }

    }
}
