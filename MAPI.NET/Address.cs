/*
 * Address holds one mail recipient's display name, address type and address, and splits the
 * address at '@' into username and domain. An Address can be built from a TNEF byte record, from a
 * header-style string, or from separate parts, and GetBytes writes the same length-prefixed layout
 * that the byte constructor reads. AddressList wraps an ArrayList of Address, parses a
 * comma-separated header field into entries and joins them back in ToString. TNEFConstants gathers
 * shared signature, version and identifier values.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace MAPI.NET
{
	public class Address:MarshalByRefObject
	{
		protected string displayName;
		protected string address;
		protected string type;
		protected string domain;
		protected string username;

		#region Properties
		public string DisplayName
		{
			get
			{
				return displayName;
			}
			set
			{
				displayName=value;
			}
		}

		public string Type
		{
			get
			{
				return type;
			}
			set
			{
				type=value;
			}
		}

		public string FullAddress
		{
			get
			{
				return address;
			}
			set
			{
				address = value;
				string[] adparts= address.Split("@".ToCharArray());
				username = adparts[0];
				domain = adparts[1];
			}
		}	
        
		public string Domain
		{
			get
			{
				return domain ;
			}
		}
		public string Username
		{
			get
			{
				return username ;
			}
		}
        
		#endregion

		#region ConstructorsAndDestructors

		/// <summary>
		/// Username is not set here, so it stays null while the other fields start empty.
		/// </summary>
		public Address()
		{
			this.displayName="";
			this.address="";
			this.type="";
			this.domain="";
		}

		/// <summary>
		/// The record is a two-byte name length, the name bytes, a two-byte length of the
		/// "TYPE:address" text, then that text; with displayNameLen 2 the second length sits at
		/// offset 4 and the text starts at offset 6.
		/// </summary>
		public Address(byte[] tnefData)
		{															//byte  Size
			int displayNameLen=Utils.GetU16(tnefData,0);			//0		2
			displayName=Utils.BuildString(tnefData,2,displayNameLen);//2		displayNameLen
			int addrLen=Utils.GetU16(tnefData,2+displayNameLen); 	//2+x	2
			string _address=Utils.BuildString(tnefData,4+displayNameLen,addrLen);//4+x	addrLen

			int colon=_address.IndexOf(':');
			type=_address.Substring(0,colon);
			address=_address.Substring(colon+1);	
			string[] adparts= address.Split("@".ToCharArray());
			username = adparts[0];
			domain = adparts[1];
			
		}

		/*
			seems microsoft decided to use "display name <SMTP:email@domain.com>"
			as the SMTP TO: header, not email@domain.com.
			This was tested only with MS Exchange.
		*/
		public Address(string address)
		{
			// the general case https://tools.ietf.org/html/rfc2822#section-3.4
			Regex r = new Regex(@"(.*)<(.*:)*(.+@.+)>");
			Match m = r.Match(address);
			if(m.Success)
			{
				displayName=m.Groups[1].Value.Trim();
				if (displayName != null && displayName.StartsWith("\"") && displayName.EndsWith("\""))
				{
					displayName = displayName.Substring(1, displayName.Length - 2).Trim();
				} // if
				type=m.Groups[2].Value.Trim();
				if (type != null && type.EndsWith(":"))
				{
					type = type.Remove(type.Length-1, 1).Trim();
				} // if
				this.address=m.Groups[3].Value.Trim();
			} // if
			else
			{
				// no match to the regex 

				// can there be a <> with no email inside? maybe.
				// so this is for things in quotes. dont know where this would come from
				Regex r2 = new Regex("\"(.*)\"");
				// Groups[0] includes the quotes themselves, which the next step strips; such input
				// keeps a name but an empty address.
				m = r2.Match(address);
				if (m.Success)
				{
					displayName = m.Groups[0].Value.Trim();
					if (displayName != null && displayName.StartsWith("\"") && displayName.EndsWith("\""))
					{
						displayName = displayName.Substring(1, displayName.Length - 2).Trim();
					}
					this.address = "";
				} // if
				else
				{
					// no quotes.
					this.address = address.Trim();
				}
			}
			// Username and domain are only filled when an '@' is present, so a bare name leaves
			// them unset.
			if(this.address.Trim()!="" && this.address.IndexOf('@')>=0)
			{
				string[] adparts= this.address.Split('@');
				username = adparts[0];
				domain = adparts[1];
			}
		}

		public Address(string displayName,string type,string address)
		{
			this.displayName=displayName;
			this.type=type;
			this.address=address;
			string[] adparts= this.address.Split('@');
			username = adparts[0];
			domain = adparts[1];
		}
		public Address(string displayName,string address)
		{
			this.displayName=displayName;
			this.type=type;
			this.address=address;
			string[] adparts= this.address.Split('@');
			username = adparts[0];
			domain = adparts[1];
		}

		#endregion

		#region TNEF data
		internal virtual byte[] GetBytes() 
		{
			// Each length is written low byte first and keeps only 16 bits; for name "Al", type
			// "SMTP" and address "a@b", the array is 13 bytes with data[0]=2 and data[4]=8.
			byte[] name=Encoding.Default.GetBytes(displayName ?? "");
			string typeADDR=type + ":" + address;
			byte[] t=Encoding.Default.GetBytes(typeADDR);
			byte[] data=new byte[4+name.Length+t.Length];
			data[0]=(byte)(name.Length & 0xFF);
			data[1]=(byte)((name.Length>>8) & 0xFF);
			Array.Copy(name,0,data,2,name.Length);
			data[name.Length+2]=(byte)(t.Length & 0xFF);
			data[name.Length+3]=(byte)((t.Length>>8) & 0xFF);
			Array.Copy(t,0,data,name.Length+4,t.Length);
			return data;
		}

		#endregion

		/// <summary>
		/// Empty parts are left out, so an address with no name prints as "&lt;SMTP:a@b&gt;" and
		/// one with only a name prints as "\"Ann\" ".
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb=new StringBuilder();
			if(displayName!=null && displayName.Trim()!="")
			{
				sb.Append('"').Append(DisplayName).Append("\" ");
			}
			if( (type!=null && type!="") || (address!=null && address!="") )
			{
				sb.Append("<");
				if(type!=null && type!="")
				{
					sb.Append(Type).Append(':');
				}
				if(address!=null && address!="")
				{
					sb.Append(address);
				}
				sb.Append('>');
			}
			return sb.ToString();
		}
	}

	public class AddressList:MarshalByRefObject, System.Collections.ICollection, System.Collections.IEnumerable
	{
		private System.Collections.ArrayList addressList=null;

		public AddressList()
		{
			addressList=new System.Collections.ArrayList();
		}

		public AddressList(string addressField)
		{
			addressList=new System.Collections.ArrayList();
			// Split at commas outside quotes and angle brackets. Blank pieces, such as from a
			// trailing comma, are skipped; every other piece is parsed on its own.
			foreach(string ad in Regex.Split(addressField, ",(?=(?:[^\"]*\"[^\"]*\")*[^\"]*$)(?![^<]*>)"))
			{
				if(ad.Trim()!="")
				{
					// Each non-blank piece is trimmed and goes through the string constructor of
					// Address.
					Address tmp=new Address(ad.Trim());
					addressList.Add(tmp);
				}
			}
		}

		public AddressList(int size)
		{
			addressList=new System.Collections.ArrayList(size);
		}

		/// <summary>
		/// Items are copied without a type check, so any later Address cast on them depends on what
		/// the caller passed in.
		/// </summary>
		public AddressList(System.Collections.ICollection collection)
		{
			addressList=new System.Collections.ArrayList(collection);
		}

		#region ICollection
		public bool IsSynchronized
		{
			get { return addressList.IsSynchronized; }
		}
		public int Count
		{
			get { return addressList.Count; }
		}

		public void CopyTo(Array array,int index)
		{
			addressList.CopyTo(array,index);
		}

		public void CopyTo(Array array)
		{
			addressList.CopyTo(array);
		}


		public object SyncRoot
		{
			get { return addressList.SyncRoot; }
		}
		#endregion

		#region IEnumerable
		public System.Collections.IEnumerator GetEnumerator( ) 
		{
			return addressList.GetEnumerator();
		}
		#endregion


		#region IList
		public bool IsReadOnly
		{
			get { return false; }
		}

		/// <summary>
		/// The getter casts the stored object, so a non-Address item added through the ICollection
		/// constructor throws InvalidCastException here.
		/// </summary>
		public Address this[int index]
		{
			get
			{
				return (Address)addressList[index];
			}
			set
			{
				addressList[index]=value;
			}
		}

		public void RemoveAt(int index)
		{
			addressList.RemoveAt(index);
		}

		public void Insert(int index,Address value)
		{
			addressList.Insert(index,value);
		}

		public void Remove(Address value)
		{
			addressList.Remove(value);
		}

		public bool Contains(Address value)
		{
			return addressList.Contains(value);
		}

		public void Clear()
		{
			addressList.Clear();
		}

		public int IndexOf(Address value)
		{
			return addressList.IndexOf(value);
		}

		public int Add(Address value)
		{
			return addressList.Add(value);
		}
		public bool IsFixedSize
		{
			get { return false; }
		}
		#endregion

		/// <summary>
		/// Entries are joined with a comma, CRLF and tab so the list folds onto continuation lines;
		/// two entries give "a,\r\n\tb", and an empty list gives "".
		/// </summary>
		public override string ToString()
		{
			StringBuilder sb=new StringBuilder();
			for(int i=0;i<addressList.Count;i++)
			{
				sb.Append(addressList[i].ToString());
				if(i<addressList.Count-1)
					sb.Append(",\r\n\t");
			}
			return sb.ToString();
		}

	}

	public class TNEFConstants
	{
		public const long TNEF_SIGNATURE=0x223E9F78;
		public const long TNEF_VERSION=0x00010000;

		public static readonly byte[] IID_ISTORAGE={0x0b,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0xc0,0x00,0x00,0x00,0x00,0x00,0x00,0x46};
		public static readonly byte[] IID_IMESSAGE={0x07,0x03,0x02,0x00,0x00,0x00,0x00,0x00,0xc0,0x00,0x00,0x00,0x00,0x00,0x00,0x46};
		public static readonly byte[] IID_ISTREAM={0x0c,0x00,0x00,0x00,0x00,0x00,0x00,0x00,0xc0,0x00,0x00,0x00,0x00,0x00,0x00,0x46};
	}
}
