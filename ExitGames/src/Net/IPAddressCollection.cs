/*
 * Lets a List<IPAddress> be used with addresses in text form. The string overloads of Add,
 * Contains and Remove parse the text with IPAddress.Parse and then call the matching base List
 * method, so lookups use IPAddress equality.
 */
using System.Collections.Generic;
using System.Net;
using System;


namespace ExitGames.Net {
    ///<summary>List of IP addresses that also accepts addresses in text form.</summary>
    public sealed class IPAddressCollection : List<IPAddress>
    {
        ///<summary>Constructor</summary>
        public IPAddressCollection() : base() { }


        ///<summary>Constructor</summary>
        public IPAddressCollection(int capacity) : base(capacity) { }


        ///<summary>Constructor</summary>
        public IPAddressCollection(IEnumerable<IPAddress> collection) : base(collection) { }


        public void Add (String addressToAdd)
        {
             // Parse throws on null or malformed text, so nothing is added in that case.
             IPAddress address = IPAddress.Parse (addressToAdd);
             base.Add (address);
        }


        public bool Contains (String addressToCheck)
        {
             IPAddress address = IPAddress.Parse (addressToCheck);
             return base.Contains (address);
        }

        /// <summary>
        /// Like the base method, removes only the first equal entry and returns false when none
        /// matches.
        /// </summary>
        public bool Remove (String addressToRemove)
        {
             IPAddress address = IPAddress.Parse (addressToRemove);
             return base.Remove (address);
        }
    }
}
