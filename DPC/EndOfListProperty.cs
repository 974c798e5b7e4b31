/*
 * Builds the header-only record that ends a list: type end-of-list, ID 0xFFFF, length 8. Its
 * address is worked out from its parent's children the first time it is read and then cached in
 * m_offset. A value assigned through the setter bypasses that lookup.
 */
using System;

namespace DPC
{
    public class EndOfListProperty : Property
    {
        public EndOfListProperty(Property parent)
        {
            Parent = parent;
            Type = (UInt16)PropertyType.PT_END_OF_LIST;
            ID = 0xFFFF;
            Length = m_headerlength;
        }

        public override UInt32 AddressInMemory
        {
            get
            {
                if (m_offset == 0)
                {
                    if (Parent.Children.Count > 1)
                    {
                        // The index is (Count - 1) - 1, the child just before the last one. For
                        // children [A, B, End] this takes B.AddressInMemory + 8.
                        m_offset = Parent.Children[Parent.Children.IndexOf(Parent.Children[(Parent.Children.Count - 1)]) - 1].AddressInMemory + m_headerlength;
                    }
                    else
                    {
                        m_offset = Parent.AddressInMemory + m_headerlength;
                    }

                    // A result of zero is treated as an unresolved address, so the getter throws
                    // instead of caching 0.
                    if (m_offset == 0)
                    {
                        throw new Exception("Could not resolve EndOfList property address!");
                    }
                }
                return m_offset;
            }
            set { m_offset = value; }
        }
    }
}
