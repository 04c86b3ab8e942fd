/*
 * Keeps a list of IP addresses, each reduced by one fixed mask, and answers whether a given
 * address falls in one of the stored masked networks. Add marks the list unsorted. Check sorts it
 * once before its binary search.
 */
using System;
using System.Collections;
using System.Text;

namespace IPNumbers
{
    internal class IPArrayList
    {
        private uint ipmask;
        private ArrayList ipNumList = new ArrayList();
        /// <summary>
        /// Cleared by Add and Clear, and set by Check after sorting. BinarySearch is only valid
        /// while this is true.
        /// </summary>
        private bool isSorted = false;

        public IPArrayList(uint mask)
        {
            ipmask = mask;
        }

        public void Add(uint IPNum)
        {
            isSorted = false;
            ipNumList.Add(IPNum & ipmask);
        }

        public bool Check(uint IPNum)
        {
            bool exists = false;
            if (ipNumList.Count > 0)
            {
                if (!isSorted)
                {
                    ipNumList.Sort();
                    isSorted = true;
                }
                IPNum &= ipmask;
                if (ipNumList.BinarySearch(IPNum) >= 0)
                    exists = true;
            }
            return exists;
        }
        
        public void Clear()
        {
            ipNumList.Clear();
            isSorted = false;
        }

        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();
            foreach (uint IP in ipNumList)
            {
                if (sb.Length > 0) sb.Append("\r\n");
                // Each line takes one byte from high to low, so 0xC0A80100 prints as 192.168.1.0.
                sb.Append((IP & 0xff000000) >> 24).Append('.');
                sb.Append((IP & 0x00ff0000) >> 16).Append('.');
                sb.Append((IP & 0x0000ff00) >> 8).Append('.');
                sb.Append(IP & 0x000000ff);
            }
            return sb.ToString();
        }

        public uint Mask
        {
            get { return ipmask; }
        }
    }
}
