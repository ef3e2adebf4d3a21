/*
 * Holds the server-side item list. It reads consecutive SSI_Item records from a stream, keeps the
 * highest group id and item id seen, looks items up by linear search, and writes them back out in
 * list order. CreateNewItem uses the stored maxima so that new groups and items get ids above
 * every parsed one.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;

namespace dalreNor.Plugins.Icq
{
    public class SSIItemsCollection
    {
        /// <summary>
        /// Items added to this list directly do not update the maxima that CreateNewItem relies on.
        /// </summary>
        public List<SSI_Item> Items = new List<SSI_Item>();
        int max_item_id = 0;
        int max_group_id = 0;

        /// <summary>
        /// A null stream gives an empty collection.
        /// </summary>
        public SSIItemsCollection(MemoryStream pck, Encoding encoding)
        {
            if (pck != null)
                Parse(pck, encoding);
        }

        public void Parse(MemoryStream pck, Encoding encoding)
        {
            // Each SSI_Item constructor moves the stream position forward, so the loop reads
            // records until the end of the stream.
            while (pck.Position < pck.Length)
            {
                SSI_Item it = new SSI_Item(pck, encoding);
                Items.Add(it);
                if (it.GroupID > max_group_id)
                    max_group_id = it.GroupID;

                if (it.ID > max_item_id)
                    max_item_id = it.ID;
            }
        }

        /// <summary>
        /// This overload reads at most count records and stops early once the stream is used up. A
        /// count of 0 reads nothing.
        /// </summary>
        public void Parse(MemoryStream pck, Encoding encoding, ushort count)
        {
            uint cnt = count;
            while (cnt > 0)
            {
                SSI_Item it = new SSI_Item(pck, encoding);
                Items.Add(it);
                if (it.GroupID > max_group_id)
                    max_group_id = it.GroupID;

                if (it.ID > max_item_id)
                    max_item_id = it.ID;

                cnt--;

                if (pck.Position == pck.Length)
                    return;
 
            }
        }

        /// <summary>
        /// FindByItemId matches any type. The other finders also return the first match or null.
        /// </summary>
        public SSI_Item FindByItemId(ushort id)
        {
            foreach (SSI_Item it in Items)
            {
                if (it.ID == id)
                    return it;
            }
            return null;
        }

        public SSI_Item FindByGroupCode(ushort code)
        {
            foreach (SSI_Item it in Items)
            {
                // Only Group items match, so an ordinary item sharing that GroupID is skipped.
                if (it.Type == icqSSIType.Group && it.GroupID == code)
                    return it;
            }
            return null;
        }

        public SSI_Item FindByName(string Name)
        {
            foreach (SSI_Item it in Items)
            {
                if (it.Name == Name)
                    return it;
            }
            return null;
        }

        public SSI_Item FindItem(string Name, icqSSIType type)
        {
            foreach (SSI_Item it in Items)
            {
                if (it.Name == Name && it.Type == type)
                    return it;
            }
            return null;
        }

        public void ToStream(MemoryStream pck, Encoding encoding)
        {
            foreach (SSI_Item it in Items)
            {
                it.ToStream(pck, encoding);
            }
        }

        /// <summary>
        /// The new item is not added to Items, so the caller has to add it. For example, with a
        /// highest group id of 3, a new group gets GroupID 4 and keeps ID 0. The ushort cast wraps,
        /// so 65535 plus one gives 0.
        /// </summary>
        public SSI_Item CreateNewItem(string Name, icqSSIType item_type)
        {
            SSI_Item it = new SSI_Item(Name, item_type);

            // Group ids go on from the highest group id, item ids from the highest item id.
            if (item_type == icqSSIType.Group)
                it.GroupID = (ushort)++max_group_id;
            else
                it.ID = (ushort)++max_item_id;

            return it;
        }
    }

}
