using System;
using System.Collections;

namespace IPNumbers
{
    /// <summary>
    /// A list of IPv4 ranges, each an address with a mask, kept as one IPArrayList per mask. A
    /// malformed address, prefix length or mask throws when added.
    /// </summary>
    public class IPList
    {
        private ArrayList ipRangeList = new ArrayList();

        /// <summary>A single address.</summary>
        public void Add(string ipNumber)
        {
            Add(ipNumber, 32);
        }

        /// <summary>An address with a prefix length, as in 10.0.0.0/8.</summary>
        public void Add(string ipNumber, int maskLevel)
        {
            if (maskLevel < 0 || maskLevel > 32)
                throw new ArgumentOutOfRangeException("maskLevel");
            Add(IPToUint(ipNumber), maskLevel == 0 ? 0 : 0xFFFFFFFF << (32 - maskLevel));
        }

        /// <summary>An address with a dotted mask, as in 10.0.0.0/255.0.0.0.</summary>
        public void Add(string ipNumber, string mask)
        {
            uint maskNumber = IPToUint(mask);
            if (((~maskNumber + 1) & ~maskNumber) != 0)
                throw new FormatException("Mask bits are not contiguous: " + mask);
            Add(IPToUint(ipNumber), maskNumber);
        }

        private void Add(uint ipNumber, uint mask)
        {
            foreach (IPArrayList list in ipRangeList)
                if (list.Mask == mask)
                {
                    list.Add(ipNumber);
                    return;
                }
            IPArrayList newList = new IPArrayList(mask);
            newList.Add(ipNumber);
            ipRangeList.Add(newList);
        }

        /// <summary>Whether the address lies in any range; an address that is not IPv4 does not.</summary>
        public bool CheckNumber(string ipNumber)
        {
            uint number;
            try
            {
                number = IPToUint(ipNumber);
            }
            catch (Exception)
            {
                return false;
            }
            foreach (IPArrayList list in ipRangeList)
                if (list.Check(number))
                    return true;
            return false;
        }

        private static uint IPToUint(string ipNumber)
        {
            string[] parts = ipNumber.Split('.');
            if (parts.Length != 4)
                throw new FormatException("Not an IPv4 address: " + ipNumber);
            uint number = 0;
            foreach (string part in parts)
                number = (number << 8) | byte.Parse(part);
            return number;
        }
    }
}
