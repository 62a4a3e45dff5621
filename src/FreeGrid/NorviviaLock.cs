/*
 * Tracks locks on form controls, each identified by five string keys (F, FlowId, ItemId, Id, Name)
 * plus the user holding it. NorviviaLockable keeps the held locks in one list. Callers check which
 * requested controls are already held, add new ones, and release those they own. All matching goes
 * through CheckExist, which compares the five keys and ignores LockUser.
 */
using System;
using System.Collections.Generic;
using NorviviaClassExt;
namespace FreeGrid
{
    public class LockControl
    {
        public string F { get; set; }
        public string FlowId { get; set; }
        public string ItemId { get; set; }
        public string Id { get; set; }
        public string Name { get; set; }
        public string LockUser { get; set; }
        public LockControl(string f, string flowId, string itemId, string id, string name, string lockUser)
        {
            this.F = f;
            this.FlowId = flowId;
            this.ItemId = itemId;
            this.Id = id;
            this.Name = name;
            this.LockUser = lockUser;
        }
    }
    public class NorviviaLockable
    {
        public List<LockControl> LstLockCtrl { get; set; }
        public NorviviaLockable()
        {
            LstLockCtrl = new List<LockControl>();
        }
        /// <summary>
        /// Copies into a new list, so later changes to the caller's list leave this one alone,
        /// although the LockControl objects themselves are shared.
        /// </summary>
        public NorviviaLockable(List<LockControl> lstLockCtrl)
        {
            LstLockCtrl = new List<LockControl>();
            LstLockCtrl.AddRange(lstLockCtrl);
        }
        public List<LockControl> GetExistCtrls(List<LockControl> lstLockCtrl)
        {
            List<LockControl> lst = new List<LockControl>();
            foreach (LockControl subCtrl in lstLockCtrl)
            {
                if (LstLockCtrl.CheckExist(subCtrl)) lst.Add(subCtrl);
            }
            return lst;
        }
        /// <summary>
        /// There is no duplicate check, so the same key can be added twice, and RemoveCtrls then
        /// removes every copy.
        /// </summary>
        public void AddCtrls(List<LockControl> lstLockCtrl)
        {
            LstLockCtrl.AddRange(lstLockCtrl);
        }
        public void RemoveCtrls(List<LockControl> lstLockCtrl, string lockUser)
        {
            foreach (LockControl subCtrl in lstLockCtrl)
            {
                // Removes every held entry with a matching key whose owner is lockUser or null;
                // entries owned by other users stay.
                LstLockCtrl.RemoveAll(c => c.CheckExist(subCtrl) && (c.LockUser == null || c.LockUser.Equals(lockUser)));
            }
        }
    }
    public static class ListLockControlExtend
    {
        public static bool CheckExist(this List<LockControl> lstLockCtrl, LockControl ctrl)
        {
            foreach (LockControl subCtrl in lstLockCtrl)
            {
                if (subCtrl.CheckExist(ctrl))
                    return true;
            }
            return false;
        }
        public static bool CheckExist(this LockControl lockCtrl, LockControl ctrl)
        {
            if (lockCtrl.F == ctrl.F && lockCtrl.FlowId == ctrl.FlowId && lockCtrl.ItemId == ctrl.ItemId &&
               lockCtrl.Id == ctrl.Id && lockCtrl.Name == ctrl.Name) return true;
            else return false;
        }
    }
}
