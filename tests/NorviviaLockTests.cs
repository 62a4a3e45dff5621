/*
 * Checks NorviviaLockable's in-memory list of control locks. Matching ignores the user, so a lock
 * on the same file, record and control held by someone else counts as existing; removal drops only
 * the locks held by the given user.
 */
using System.Collections.Generic;
using FreeGrid;
using Xunit;

namespace Norvivia.Tests
{
    public class NorviviaLockTests
    {
        [Fact]
        public void Registry_FindsAddsAndRemovesOwnLocks()
        {
            LockControl ctrlA = new LockControl("a.xml", "1", "7", "txt", "name", "admin");
            LockControl ctrlB = new LockControl("a.xml", "1", "7", "sel", "dept", "other");
            NorviviaLockable lockable = new NorviviaLockable(new List<LockControl> { ctrlA });

            LockControl sameAsA = new LockControl("a.xml", "1", "7", "txt", "name", "someone");
            // The result is the passed entry that matches a held lock, not the stored one.
            List<LockControl> lstExist = lockable.GetExistCtrls(new List<LockControl> { sameAsA, ctrlB });
            Assert.Equal(new List<LockControl> { sameAsA }, lstExist);

            lockable.AddCtrls(new List<LockControl> { ctrlB });
            Assert.Equal(2, lockable.LstLockCtrl.Count);

            // a lock held by another user stays
            lockable.RemoveCtrls(new List<LockControl> { ctrlA, ctrlB }, "admin");
            Assert.Equal(new List<LockControl> { ctrlB }, lockable.LstLockCtrl);
            // A lock given with a null user still matches ctrlB on its other fields and is removed
            // for its holder 'other'.
            lockable.RemoveCtrls(new List<LockControl> { new LockControl("a.xml", "1", "7", "sel", "dept", null) }, "other");
            Assert.Empty(lockable.LstLockCtrl);
        }
    }
}
