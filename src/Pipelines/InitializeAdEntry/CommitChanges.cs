/*
 * Pipeline step that saves pending changes on the DirectoryEntry held in the arguments. A failure
 * is logged as a warning with the entry's path and does not stop the pipeline.
 */
using Sitecore.Diagnostics;
using Sitecore.StringExtensions;
using System;


namespace LightLDAP.Pipelines.InitializeAdEntry
{

    public class CommitChanges
    {

        public void Process(InitializeAdEntryArgs args)
        {
            Assert.ArgumentNotNull(args, "args");

            try
            {
                args.DirectoryEntry.CommitChanges();
            }
            catch (Exception ex)
            {
                Log.Warn("LDAP: can't commit changes to the {0} entry.".FormatWith(args.DirectoryEntry.Path), ex, this);
            }
        }

    }
}
