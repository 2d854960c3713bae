/*
 * Pipeline arguments that carry the directory entry being set up and a root entry. Both are
 * required and cannot be changed after construction. Steps such as SetPropertyValue and
 * CommitChanges act on DirectoryEntry.
 */
using Sitecore.Diagnostics;
using Sitecore.Pipelines;
using System.DirectoryServices;

namespace LightLDAP.Pipelines.InitializeAdEntry
{

    public class InitializeAdEntryArgs : PipelineArgs
    {

        public InitializeAdEntryArgs(DirectoryEntry currentEntry, DirectoryEntry root)
        {
            Assert.ArgumentNotNull(currentEntry, "currentEntry");
            Assert.ArgumentNotNull(root, "root");

            this.DirectoryEntry = currentEntry;
            this.Root = root;
        }

        public DirectoryEntry DirectoryEntry { get; private set; }

        public DirectoryEntry Root { get; private set; }

    }

}
