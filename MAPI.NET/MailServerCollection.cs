using System;
using System.Net;
using System.Collections;

namespace MAPI.NET
{
	/// <summary>
	/// Represents a collection of MailServers.
	/// </summary>
	[Serializable]
	public class MailServerCollection : MarshalByRefObject, ICollection
	{
		/// <summary>
		/// The two lists are kept parallel: index i in the IP list holds the text form of the IP of
		/// the server at index i.
		/// </summary>
		private ArrayList mailServerList = null;
		private ArrayList mailServerIPList = null;
		
		/// <summary>
		/// Initialize a new instance of the MailServerCollection class.
		/// </summary>
		public MailServerCollection()
		{
			mailServerList = new ArrayList();
			mailServerIPList = new ArrayList();
		}
		/// <summary>
		/// Initialize a new instance of the MailServerCollection class with the specific
		/// size.
		/// </summary>
		/// <param name="size">Inital Size</param>
		public MailServerCollection(int size)
		{
			mailServerList = new ArrayList(size);
			mailServerIPList = new ArrayList(size);
		}
		/// <summary>
		/// Initialize a new instance of the MailServerCollection class from a
		/// ICollection.
		/// </summary>
		/// <param name="collection">Collection to copy from.</param>
		public MailServerCollection(ICollection collection)
		{
			// IPs are collected before the server list is copied, so every item in the source must
			// be a MailServer with a resolved IP.
			mailServerIPList = new ArrayList();
			foreach (MailServer ms in collection)
			{
				mailServerIPList.Add(ms.IP.ToString());
			}				
			mailServerList = new ArrayList(collection);
		}
		public bool IsSynchronized
		{
			get { return mailServerList.IsSynchronized; }
		}
		public int Count
		{
			get { return mailServerList.Count; }
		}
		public void CopyTo(Array array, int index)
		{
			mailServerList.CopyTo( array, index);
		}
		public void CopyTo(Array array) 
		{
			mailServerList.CopyTo(array);
		}
		public object SyncRoot
		{
			get { return mailServerList.SyncRoot; }
		}
		public IEnumerator GetEnumerator()
		{
			return mailServerList.GetEnumerator();
		}
		public bool IsReadOnly
		{
			get { return false; }
		}
		public MailServer this[int index]
		{
			get
			{
				return (MailServer)mailServerList[index];
			}
			set
			{
				mailServerList[index] = value;
				mailServerIPList[index] = value.IP.ToString();
			}
		}
		/// <summary>
		/// Looks a server up by its IP string, not by host name; an unknown IP gives IndexOf -1 and
		/// the list access throws.
		/// </summary>
		public MailServer this[string name]
		{
			get
			{
				return (MailServer)mailServerList [ mailServerIPList.IndexOf( name ) ];
			}
			set
			{
				mailServerList[mailServerIPList.IndexOf( name )] = value;
				// The lookup runs again after the server slot is replaced, but the IP list still
				// holds the old string at that point, so it finds the same index.
				mailServerIPList[mailServerIPList.IndexOf( name )] = value.IP.ToString();
			}
		}
		public void RemoveAt(int index)
		{
			mailServerList.RemoveAt(index);
			mailServerIPList.RemoveAt(index);
		}
		public void Insert(int index, MailServer value)
		{
			mailServerList.Insert(index, value);
			mailServerIPList.Insert(index, value.IP.ToString());
		}
		public void Remove(MailServer value)
		{
			// Both lists lose the entry at the server's own index, so they stay parallel.
			int index = mailServerList.IndexOf(value);
			if (index >= 0)
			{
				RemoveAt(index);
			}
		}
		public bool Contains(MailServer value)
		{
			return mailServerList.Contains(value);
		}
		public void Clear()
		{
			mailServerList.Clear();
			mailServerIPList.Clear();
		}
		public int IndexOf(MailServer value)
		{
			return mailServerList.IndexOf(value);
		}
		public int Add(MailServer value)
		{
			// The IP is added first, so a server without an IP throws before either list changes.
			mailServerIPList.Add(value.IP.ToString());						
			return mailServerList.Add(value);
		}
		public bool IsFixedSize
		{
			get { return false; }
		}

		/// <summary>
		/// Returns the recipient-side server whose IP matches the first of this collection's IPs,
		/// in this collection's order, that the recipient list also has; null when none match.
		/// </summary>
		public IPAddress MatchRecipient(RecipientServerList item)
		{
			foreach (string ser1 in mailServerIPList )
			{
				if (item.MXServers.mailServerIPList.Contains( ser1 )) 
				{
					return item.MXServers[ser1].IP;
				}
			}
			return null;
		}
	}
}
