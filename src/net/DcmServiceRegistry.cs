/*
 * Maps UID strings to handling services, preloaded with verification; Bind adds only unbound UIDs,
 * and Lookup falls back to the no-such-SOP-class service for unknown UIDs.
 */
namespace RenbeBex.net
{
    using RenbeBex.data;
    using RenbeBex.util;
    using System;
	using System.Collections;



    public class DcmServiceRegistry : Hashtable {

        public DcmServiceRegistry() {
            Add(UIDs.Verification, DcmServiceBase.VERIFICATION_SCP);
        }

        public virtual bool Bind(string uid, DcmServiceI service) {
            if (service == null)
                throw new System.ArgumentNullException("service");
            // A UID already present, including the preloaded verification UID, keeps its first
            // service and Bind returns false.
            if (this.Contains(StringUtils.CheckUID(uid)))
                return false;
            Add(uid, service);
            return true;
        }

        public virtual void UnBind(string uid) {
            Remove(uid);
        }

        public virtual DcmServiceI Lookup(String uid) {
            DcmServiceI service = (DcmServiceI) this[StringUtils.CheckUID(uid)];
            return service != null
                ? service
                : DcmServiceBase.NO_SUCH_SOP_CLASS_SCP;
        }
    }


}
