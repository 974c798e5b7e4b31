namespace CommUtils
{
    /// <summary>
    /// The address of a drive variable: the three numbers of an HMI rule value "a:b:c".
    /// </summary>
    public class clsMtr
    {
        /// <summary>
        /// Set only in the constructor, so an address never changes after it is created.
        /// </summary>
        private int m_first;
        private int m_second;
        private int m_third;

        public clsMtr(int first, int second, int third)
        {
            m_first = first;
            m_second = second;
            m_third = third;
        }

        public int First { get { return m_first; } }
        public int Second { get { return m_second; } }
        public int Third { get { return m_third; } }
    }
}
