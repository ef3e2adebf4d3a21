/*
 * A data-only record that bundles an SSI item, its group item, a request id, an action, a contact
 * and an update flag for a single list operation.
 */
using dalreNor.Core;

namespace dalreNor.Plugins.Icq
{
    public class SSI_ActionData
    {
        public SSI_Item item;
        public SSI_Item group_item;
        public int request_id = 0;
        public icqSSI_Actions action;
        public ContactItem ci = null;
        public bool isUpdate = false;

        public SSI_ActionData()
        {
        }
    }

}
