/*
 * Checks how permissions imply one another, how a mixed Permissions set answers for each kind, how
 * a single kind's collection refuses other kinds, and how read-only collections refuse further
 * adds. Each test builds its own objects, apart from the shared statics Defaults and
 * AllPermission.INSTANCE, which the tests only read or try in vain to change.
 */
using System;
using com.obrefen.basic;
using com.obrefen.basic.security;
using com.obrefen.jmf.permission;
using com.obrefen.procmgr.permission;
using Xunit;

namespace BackupRestoreSuite.Tests
{
    public class PermissionTests
    {
        [Fact]
        public void RoleWildcardsImplyTheirOwnPermissionsOnly()
        {
            Assert.True(ProcMgrPermission.Admin.implies(ProcMgrPermission.BackupAndRestore));
            Assert.False(ProcMgrPermission.Operator.implies(ProcMgrPermission.Admin));
            Assert.False(ProcMgrPermission.Operator.implies(ProcMgrPermission.BackupAndRestore));
            Assert.False(ProcMgrPermission.BackupAndRestore.implies(ProcMgrPermission.Admin));
            Assert.True(ProcMgrPermission.BackupAndRestore.implies(ProcMgrPermission.BackupAndRestore));
            // Implication does not cross kinds: the ProcMgr Admin role does not cover JMF Admin.
            Assert.False(ProcMgrPermission.Admin.implies(JMFPermission.Admin));
        }

        [Fact]
        public void PermissionsHoldEachKindInItsOwnCollection()
        {
            var perms = new Permissions();
            perms.add(ProcMgrPermission.Operator);
            perms.add(JMFPermission.Admin);

            Assert.True(perms.implies(ProcMgrPermission.LaunchJobManager));
            Assert.True(perms.implies(JMFPermission.CreateQueue));
            Assert.False(perms.implies(ProcMgrPermission.BackupAndRestore));
            // JMF Admin covers CreateQueue but not ListJobs; the Defaults test shows ListJobs is
            // granted through the defaults instead.
            Assert.False(perms.implies(JMFPermission.ListJobs));

            // Adding AllPermission makes the set grant a ProcMgr permission that no ProcMgr role
            // in it covered.
            perms.add(AllPermission.INSTANCE);
            Assert.True(perms.implies(ProcMgrPermission.BackupAndRestore));

            // Once read-only, the set throws the framework's SecurityException on add, not the
            // XSecurityException the Defaults collection throws below.
            perms.setReadOnly();
            Assert.Throws<System.Security.SecurityException>(() => perms.add(ProcMgrPermission.Admin));
        }

        [Fact]
        public void BasicPermissionCollectionTakesOneKindAndHonoursReadOnly()
        {
            PermissionCollection collection = ProcMgrPermission.Admin.newPermissionCollection();
            collection.add(ProcMgrPermission.Admin);

            Assert.True(collection.implies(ProcMgrPermission.AdministerUsers));
            Assert.False(collection.implies(JMFPermission.CreateQueue));
            // A kind's own collection takes only that kind, so a JMF permission is refused with
            // ArgumentException rather than stored.
            Assert.Throws<ArgumentException>(() => collection.add(JMFPermission.Admin));
            // Defaults is a shared static collection that is already read-only, so this add must
            // throw and leave it unchanged for other tests.
            Assert.Throws<XSecurityException>(() => ProcMgrPermission.Defaults.add(ProcMgrPermission.Admin));
        }

        [Fact]
        public void AllPermissionImpliesEverything()
        {
            Assert.True(AllPermission.INSTANCE.implies(JMFPermission.ShutdownSystem));
            PermissionCollection all = AllPermission.INSTANCE.newPermissionCollection();
            // The collection made by AllPermission starts out granting nothing, and a new
            // AllPermission instance added to it works like INSTANCE.
            Assert.False(all.implies(ProcMgrPermission.Admin));
            all.add(new AllPermission());
            Assert.True(all.implies(ProcMgrPermission.Admin));
        }

        [Fact]
        public void JmfDefaultsGrantTheAuthenticatedUserRole()
        {
            Assert.True(JMFPermission.Defaults.implies(JMFPermission.ListJobs));
            Assert.True(JMFPermission.Defaults.implies(JMFPermission.GetServiceAttributes));
            Assert.False(JMFPermission.Defaults.implies(JMFPermission.CreateQueue));
            Assert.True(JMFPermission.Defaults.isReadOnly());
        }
    }
}
