/*
 * Keeps one long-running asynchronous subtree search open with the directory change-notification
 * control, so the server sends each changed entry back through a callback. Each partial result is
 * wrapped in an ADResultEntry. It is classified as deleted, added or modified from its isDeleted
 * flag and update sequence numbers, and the matching event is raised. When the search completes,
 * the callback rebinds in a retry loop. Dispose sets a flag that stops both the callback and the
 * loop, then aborts the request and closes the connection.
 */
using LightLDAP.Configurations;
using LightLDAP.Data;
using LightLDAP.Notification.Events;
using Sitecore.Diagnostics;
using System;
using System.Collections.Generic;
using System.DirectoryServices.Protocols;
using System.Linq;
using System.Threading;

namespace LightLDAP.Notification
{

    public class DirectoryNotificationProvider : IDisposable
    {
        #region Private Fields

        private readonly LdapConnection connection;
        private IAsyncResult asyncResult;
        private bool isDisposed;

        #endregion


        #region Constructors

        internal DirectoryNotificationProvider(LdapConnection connection, string domainController, string attributeMapName)
        {
            Assert.ArgumentNotNull(domainController, "domainController");
            Assert.ArgumentNotNullOrEmpty(attributeMapName, "attributeMapName");

            DomainController = domainController;
            AttributeMapName = attributeMapName;
            this.connection = connection;
            // AutoBind lets the connection bind with its credential on the first request, so Bind
            // sends the search without an explicit bind.
            this.connection.AutoBind = true;
            this.isDisposed = false;
        }

        #endregion


        #region Public Properties

        public string AttributeMapName { get; set; }
        public string DomainController { get; private set; }

        #endregion


        #region Public Methods

        protected internal virtual void Bind()
        {
            SearchRequest request = CreateSearchRequest();

            DirectoryNotificationControl notificationControl = new DirectoryNotificationControl();
            // A critical control makes a server that cannot honour notifications reject the
            // request, instead of running it as a plain search.
            notificationControl.IsCritical = true;
            request.Controls.Add(notificationControl);
            // Deleted entries are reported only to a search that asks to see them.
            request.Controls.Add(new ShowDeletedControl());

            // With this processing mode, AcquireChanges runs as changes arrive and once more when
            // the request ends, for example after NotificationTimeOut. The request object is
            // passed as the callback state.
            this.asyncResult = this.connection.BeginSendRequest(request, Settings.NotificationTimeOut, PartialResultProcessing.ReturnPartialResultsAndNotifyCallback, new AsyncCallback(this.AcquireChanges), request);
        }

        protected internal SearchRequest CreateSearchRequest()
        {
            // Only these attributes are returned with each change. If AttributeMapName is also
            // sAMAccountName, the set keeps a single copy.
            HashSet<string> attributeSet = new HashSet<string>() { ObjectAttribute.IsDeleted, ObjectAttribute.LastKnowParent, ObjectAttribute.USNCreated, ObjectAttribute.USNChanged, AttributeMapName, ObjectAttribute.SAMAccountName, ObjectAttribute.ObjectCategory, ObjectAttribute.ObjectSID, ObjectAttribute.GroupType };
            // The search is based at DomainController and the filter matches every object, so a
            // change anywhere beneath that base is reported.
            return new SearchRequest(this.DomainController, "(objectClass=*)", SearchScope.Subtree, attributeSet.ToArray<string>());
        }

        #endregion


        #region Private Methods

        public event EventHandler<ObjectCategoryAddedEventArgs> ObjectCategoryAdded;

        public event EventHandler<ObjectCategoryDeletedEventArgs> ObjectCategoryDeleted;

        public event EventHandler<ObjectCategoryModifiedEventArgs> ObjectCategoryModified;

        private void AcquireChanges(IAsyncResult result)
        {
            if (isDisposed)
            {
                return;
            }

            // A completed result means this notification search has ended and will send nothing
            // more, so a new one must be started.
            if (result.IsCompleted)
            {
                Log.Warn("AD : attempt reconnecting...", this);
                this.Reconnect();
                Log.Warn("AD: reconnected", this);
            }
            else
            {
                foreach (object obj in this.connection.GetPartialResults(result))
                {
                    ADResultEntry entry = new ADResultEntry((SearchResultEntry)obj);
                    // The configured attribute is used first and sAMAccountName is the fallback.
                    // An entry with neither value is skipped by the check below.
                    string accountName = entry[AttributeMapName] ?? entry[ObjectAttribute.SAMAccountName];

                    // An entry without a usnCreated value reads as 0 and is skipped as well.
                    if (entry.USNCreated > 0 && !string.IsNullOrEmpty(accountName))
                    {
                        if (entry.IsDeleted)
                        {
                            InvokeObjectCategoryDeleted(new ObjectCategoryDeletedEventArgs(accountName, entry));
                            continue;
                        }
                        
                        // A change counts as an add when usnChanged is at most one above
                        // usnCreated. For example, created 5000 and changed 5001 raises Added,
                        // while changed 5002 raises Modified.
                        if (entry.USNCreated + 1L >= entry.USNChanged)
                        {
                            InvokeObjectCategoryAdded(new ObjectCategoryAddedEventArgs(accountName, entry));
                            continue;
                        }
                        
                        InvokeObjectCategoryModified(new ObjectCategoryModifiedEventArgs(accountName, entry));
                    }
                }
            }
        }

        private void InvokeObjectCategoryAdded(ObjectCategoryAddedEventArgs e)
        {
            // Copying the delegate to a local means a handler removed on another thread between
            // the null check and the call cannot cause a NullReferenceException. The other two
            // Invoke methods use the same pattern.
            EventHandler<ObjectCategoryAddedEventArgs> handler = this.ObjectCategoryAdded;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void InvokeObjectCategoryDeleted(ObjectCategoryDeletedEventArgs e)
        {
            EventHandler<ObjectCategoryDeletedEventArgs> handler = this.ObjectCategoryDeleted;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        private void InvokeObjectCategoryModified(ObjectCategoryModifiedEventArgs e)
        {
            EventHandler<ObjectCategoryModifiedEventArgs> handler = this.ObjectCategoryModified;
            if (handler != null)
            {
                handler(this, e);
            }
        }

        /// <summary>
        /// Retries without limit, waiting ReconnectPeriod between attempts. It blocks the callback
        /// thread until a bind succeeds or the provider is disposed.
        /// </summary>
        private void Reconnect()
        {
            while (!this.isDisposed)
            {
                try
                {
                    this.Bind();
                    break;
                }
                catch (Exception)
                {
                    Thread.Sleep(Settings.ReconnectPeriod);
                }
            }
        }

        public void Dispose()
        {
            try
            {
                // The flag is set first, so a callback fired by the abort returns at once and
                // Reconnect stops looping.
                isDisposed = true;

                if (this.asyncResult != null)
                {
                    this.connection.Abort(asyncResult);
                }

                // Exceptions from the abort or the disposal are swallowed, so calling Dispose
                // again does not throw.
                this.connection.Dispose();
            }
            catch (Exception)
            {
            }
        }

        #endregion

    }
}
