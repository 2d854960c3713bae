/*
 * Checks that edits made outside the running example reach it. A user's comment attribute changed
 * outside turns up in the example's user data, and the example's log reports that its profile
 * cache was cleared. A group created and then removed appears in the role list and then leaves it.
 * Each check polls with Example.Until because the change is only expected some time later. Dispose
 * disposes the example before removing the user and group.
 */
using System;
using System.Linq;
using Xunit;

namespace LightLDAP.Tests
{
    /// <summary>
    /// Changes made by another connection reach the caches of a running example.
    /// </summary>
    public class NotificationTests : IDisposable
    {
        private readonly Example example = new Example();
        private readonly string user = Dc.Unique("ntu");
        private readonly string group = Dc.Unique("ntg");

        public void Dispose()
        {
            example.Dispose();
            Dc.Delete(user);
            Dc.Delete(group);
        }

        [Fact]
        public void AModifiedUserLeavesTheUserCacheAndItsProfileCache()
        {
            example.One($"create-user {user} Passw0rd!n1 {user}@notify.test");
            Assert.Equal("Created by LightLDAP", example.User(user)[2]);
            example.Run("get-properties " + user);
            Dc.Set(user, "comment", "changed outside");
            // Field 2 of the user row first holds the text the create-user command set, and must
            // change to the outside value.
            Assert.True(Example.Until(() => example.User(user)[2] == "changed outside"));
            Assert.True(Example.Until(() => example.Log.Contains($"INFO UserProfileCache cleared for ad\\{user}")));
        }

        [Fact]
        public void AnAddedGroupJoinsTheRolesCacheAndADeletedOneLeavesIt()
        {
            Assert.DoesNotContain(group, example.Run("all-roles"));
            Dc.Create("group", group);
            Assert.True(Example.Until(() => example.Run("all-roles").Contains(group)));
            Dc.Delete(group);
            Assert.True(Example.Until(() => !example.Run("all-roles").Contains(group)));
        }
    }
}
