/*
 * Holds one picker entry whose order, id, name, HTML description and group can be set only through
 * the internal constructors, so only code in the same assembly can create items. Callers can read
 * these values but not change them. Enabled stays writable and starts as true in both
 * constructors.
 */
namespace Jaldevex.Common
{
    public class CommonPickerItem
    {
        private bool _enabled;
        private string m_descriptionHtml;
        private string m_group;
        private string m_id;
        private string m_name;
        private int m_order;

        /// <summary>
        /// The parameterless form leaves the order at zero and every text value null; only Enabled
        /// is set.
        /// </summary>
        internal CommonPickerItem()
        {
            _enabled = true;
        }

        internal CommonPickerItem(int order, string id, string name, string descriptionHtml, string group)
        {
            _enabled = true;
            m_order = order;
            m_id = id;
            m_name = name;
            m_descriptionHtml = descriptionHtml;
            m_group = group;
        }

        public string DescriptionHtml
        {
            get
            {
                return m_descriptionHtml;
            }
        }

        public bool Enabled
        {
            get
            {
                return _enabled;
            }
            set
            {
                _enabled = value;
            }
        }

        public string Group
        {
            get
            {
                return m_group;
            }
        }

        public string Id
        {
            get
            {
                return m_id;
            }
        }

        public string Name
        {
            get
            {
                return m_name;
            }
        }

        public int Order
        {
            get
            {
                return m_order;
            }
        }
    }
}
