/*
 * Keeps templates in a Hashtable under int keys. Add uses the current count as the next key, and
 * the indexer inserts or replaces at any key.
 */
using System.Collections.Generic;

namespace dalreNor.Controls.fenlerenView
{
    public class fenlerenViewTemplateCollection
    {
        private System.Collections.Hashtable _elems;

        public fenlerenViewTemplateCollection()
        {
            _elems = new System.Collections.Hashtable();
        }
        
        public ImgsViewTemplate this[int key]
        {
            get
            {
                // A key that was never set gives null.
                return (ImgsViewTemplate)_elems[key];
            }
            set
            {
                // Removing first lets the setter replace an existing key, which Hashtable.Add
                // alone would reject.
                _elems.Remove(key);
                _elems.Add(key, value);
            }
        }

        public int Add(ImgsViewTemplate template)
        {
            // For example, with keys 0 and 1, Add uses 2. If key 2 was already set through the
            // indexer, Hashtable.Add throws ArgumentException.
            int IDX = _elems.Count;
            _elems.Add(IDX, template);
            return IDX;
        }

        public int Count
        {
            get { return _elems.Count; }
        }

    }
}
