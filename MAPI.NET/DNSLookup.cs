/*
 * Runs a Windows DNS query through dnsapi.dll and turns the native linked list of result records
 * into an enumerator of DNS_WRAPPER objects. Every public lookup funnels into the private Lookup.
 * It calls DnsQuery, follows each record's pNext, and has GetData copy the type-specific data that
 * follows each header, then frees the list with DnsRecordListFree.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;

namespace MAPI.NET
{
	/// <summary>
	/// Implements a DNS Lookup.
	/// </summary>
	public class DNSLookup
	{
		/// <summary>
		/// dnsapi's DnsQuery function.
		/// </summary>
		/// <returns>Status code, 0 on success.</returns>
		[DllImportAttribute("dnsapi.dll", EntryPoint="DnsQuery_A")]
 			private static extern uint DnsQuery ([MarshalAs(UnmanagedType.LPStr)] string lpstrName, [MarshalAs(UnmanagedType.U2)] ushort wType,[MarshalAs(UnmanagedType.U4)] uint fOptions, [MarshalAs(UnmanagedType.U4)] uint pExtra,ref uint ppQueryResults, [MarshalAs(UnmanagedType.U4)] uint pReserved);

		/// <summary>
		/// dnsapi's DnsRecordListFree function, which frees the record list DnsQuery returned.
		/// </summary>
		[DllImportAttribute("dnsapi.dll", EntryPoint="DnsRecordListFree")]
			private static extern void DnsRecordListFree(IntPtr pRecordList, int FreeType);

		/// <summary>
		/// Lookup all DNS types.
		/// </summary>
		public IEnumerator LookupAll(string strDomain)
		{
			// The second argument is the DNS record type code, here 255 for all types; each lookup
			// passes 4096 as the query options.
			return this.Lookup(ref strDomain, 255, 4096);
		}

		/// <summary>
		/// Lookup MX.
		/// </summary>
		public IEnumerator LookupMX(string strDomain)
		{
			return this.Lookup(ref strDomain, 15, 4096);
		}
		
		/// <summary>
		/// Lookup A.
		/// </summary>
		public IEnumerator LookupA(string strDomain)
		{
			return this.Lookup(ref strDomain, 1, 4096);
		}
		/// <summary>
		/// Lookup for the corresponding "strDomain , dnstype, querytype."
		/// </summary>
		public IEnumerator Lookup(string strDomain, ushort dnstype ,uint querytype )
		{
			return this.Lookup(ref strDomain, dnstype , querytype );
		}

		/// <summary>
		/// Returns an empty enumerator when DnsQuery reports failure; on success the do-while reads
		/// the first record before testing pNext, so at least one record is assumed.
		/// </summary>
		private IEnumerator Lookup(ref string strDomain, ushort dnstype ,uint querytype )
		{
			DNS_RECORD dnsrec;
			// DnsQuery writes the head of the native list here, which is kept so the whole list
			// can be freed after the walk.
			uint ptr = 0;
			// Reused for every record: GetData overwrites it with that record's data, or null,
			// before it goes into the wrapper.
			object Data = new object();
			ArrayList ret = new ArrayList();

			try
			{
				if ( DnsQuery( strDomain, dnstype ,querytype , 0, ref ptr, 0) ==0)
				{
					IntPtr p = new IntPtr(ptr);
					do 
					{
						dnsrec = (DNS_RECORD) Marshal.PtrToStructure( p , typeof( DNS_RECORD ) );
						GetData( p.ToInt32(), ref dnsrec, ref Data);
						DNS_WRAPPER wrap = new DNS_WRAPPER();
						wrap.dnsType = dnsrec.wType;
						wrap.dnsData = Data;
						ret.Add(wrap);
						// A zero pNext marks the last record and ends the loop.
						p = dnsrec.pNext;
					}
							
					while(p.ToInt32() != 0 );

					// 1 is DnsFreeRecordList: the records and their data.
					DnsRecordListFree(new IntPtr(ptr), 1);

				}
			}
			catch
			{
			}
			// Any exception lands in the empty catch, so callers get the records collected before
			// it.
			return ret.GetEnumerator();
		}

		/// <summary>
		/// The data block sits right after the record header, found by adding the managed size of
		/// DNS_RECORD, so that struct must match the native header or every read is shifted.
		/// </summary>
		private void GetData(int ptr, ref DNS_RECORD dnsrec, ref object Data)
		{
			ptr += Marshal.SizeOf(dnsrec);

			// Several type codes share one layout and map to the same struct; for example, type 15
			// is read as DNS_MX_DATA.
			switch (dnsrec.wType)
			{
				case 1 :
					Data = (DNS_A_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_A_DATA));
					break;
				case 2 :
				case 3 :
				case 4 :
				case 5 :
				case 7 :
				case 8 :
				case 9 :
				case 12 :
					Data = (DNS_PTR_DATA) Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_PTR_DATA));
					break;
				case 13 :
				case 16 :
				case 19 :
				case 20 :
					Data = (DNS_TXT_DATA) Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_TXT_DATA));
					break;
				case 14 :
				case 17 :
					Data = (DNS_MINFO_DATA) Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_MINFO_DATA ));
					break;
				case 15 :
				case 18 :
				case 21 :
					Data = (DNS_MX_DATA) Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_MX_DATA));
					break;
				case 10 :
					Data = (DNS_NULL_DATA) Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_NULL_DATA));
					break;
				case 6 :
					Data = (DNS_SOA_DATA) Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_SOA_DATA));
					break;
				case 11 :
					Data = (DNS_WKS_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_WKS_DATA));
					break;
				case 28 :
					Data = (DNS_AAAA_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_AAAA_DATA));
					break;
				case 34 :
					Data = (DNS_ATMA_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_ATMA_DATA));
					break;
				case 65282 :
					Data = (DNS_WINSR_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_WINSR_DATA));
					break;
				case 33 :
					Data = (DNS_SRV_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_SRV_DATA));
					break;
				case 249 :
					Data = (DNS_TKEY_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_TKEY_DATA));
					break;
				case 250 :
					Data = (DNS_TSIG_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_TSIG_DATA));
					break;
				case 65281 :
					Data = (DNS_WINS_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_WINS_DATA));
					break;
				case 29 :
					Data = (DNS_LOC_DATA)Marshal.PtrToStructure(new IntPtr(ptr), typeof(DNS_LOC_DATA));
					break;
				case 251 :
				case 252 :
				case 253 :
				case 254 :
				// Codes 251 to 254 and any unlisted code give null data; the wrapper still keeps
				// the type.
				default :
					Data = null;
					break;
			}

		}
		[StructLayout(LayoutKind.Sequential)]
			private struct DNS_RECORD
		{
			public IntPtr pNext;
			public string pName;
			[MarshalAs(UnmanagedType.U2)] public ushort wType;
			[MarshalAs(UnmanagedType.U2)] public ushort wDataLength;
			public DNS_RECORD_FLAGS flags;
			[MarshalAs(UnmanagedType.U4)] public uint dwTtl;
			[MarshalAs(UnmanagedType.U4)] public uint dwReserved;
			/// <summary>
			/// DW and S overlap at offset 0, two views of one 32-bit flags word.
			/// </summary>
			[StructLayoutAttribute(LayoutKind.Explicit)] public struct DNS_RECORD_FLAGS 
			{
				[FieldOffsetAttribute(0)][MarshalAs(UnmanagedType.U4)] public uint DW;
				[FieldOffsetAttribute(0)][MarshalAs(UnmanagedType.U4)] public uint S;
			}
		}
	}
}
