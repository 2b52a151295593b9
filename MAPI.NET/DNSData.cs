/*
 * Mirrors the record data structures that follow a record's header, so a pointer to that data can
 * be marshaled into the matching struct. Field order and sizes follow the native layout because of
 * LayoutKind.Sequential; adding, removing or reordering a field shifts every field after it.
 * Fields marked LPStr are copied into managed strings during marshaling. Trailing arrays of
 * variable length are declared with one element, so only that first element is marshaled.
 */
using System;
using System.Runtime.InteropServices;

namespace MAPI.NET
{
	// The record data layouts of Windows' DnsQuery (windns.h) that DNSLookup reads after a
	// record's header. Names are ANSI strings, as DnsQuery_A returns them.

	/// <summary>One record found by DNSLookup: its DNS type and its DNS_*_DATA structure.</summary>
	public struct DNS_WRAPPER
	{
		public ushort dnsType;
		/// <summary>
		/// Holds one of the structs below, boxed; dnsType tells which one, so a reader must check
		/// it before casting.
		/// </summary>
		public object dnsData;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_A_DATA
	{
		/// <summary>
		/// The four address bytes in the order they are stored, so on a little-endian machine the
		/// first octet is the low byte of this value.
		/// </summary>
		public uint IpAddress;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_PTR_DATA
	{
		[MarshalAs(UnmanagedType.LPStr)] public string pNameHost;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_TXT_DATA
	{
		public uint dwStringCount;
		/// <summary>
		/// The first of dwStringCount string pointers; in the native layout the rest follow one
		/// after another from this field's offset, so they have to be read from unmanaged memory.
		/// </summary>
		public IntPtr pStringArray;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_MINFO_DATA
	{
		[MarshalAs(UnmanagedType.LPStr)] public string pNameMailbox;
		[MarshalAs(UnmanagedType.LPStr)] public string pNameErrorsMailbox;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_MX_DATA
	{
		[MarshalAs(UnmanagedType.LPStr)] public string pNameExchange;
		public ushort wPreference;
		/// <summary>
		/// Keeps the managed size equal to the native struct, which pads after the 16-bit
		/// preference.
		/// </summary>
		public ushort Pad;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_NULL_DATA
	{
		public uint dwByteCount;
		/// <summary>
		/// Only the first data byte is marshaled; the other dwByteCount - 1 bytes must be read from
		/// the record's memory.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public byte[] Data;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_SOA_DATA
	{
		[MarshalAs(UnmanagedType.LPStr)] public string pNamePrimaryServer;
		[MarshalAs(UnmanagedType.LPStr)] public string pNameAdministrator;
		public uint dwSerialNo;
		public uint dwRefresh;
		public uint dwRetry;
		public uint dwExpire;
		public uint dwDefaultTtl;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_WKS_DATA
	{
		public uint IpAddress;
		public byte chProtocol;
		/// <summary>
		/// Like Data above, only the first byte of the bitmask is copied.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public byte[] BitMask;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_AAAA_DATA
	{
		/// <summary>
		/// The 16 address bytes in network order, copied inline.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 16)] public byte[] Ip6Address;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_ATMA_DATA
	{
		public byte AddressType;
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 20)] public byte[] Address;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_WINSR_DATA
	{
		public uint dwMappingFlag;
		public uint dwLookupTimeout;
		public uint dwCacheTimeout;
		[MarshalAs(UnmanagedType.LPStr)] public string pNameResultDomain;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_SRV_DATA
	{
		[MarshalAs(UnmanagedType.LPStr)] public string pNameTarget;
		public ushort wPriority;
		public ushort wWeight;
		public ushort wPort;
		/// <summary>
		/// Pads the three 16-bit fields out to the native struct size.
		/// </summary>
		public ushort Pad;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_TKEY_DATA
	{
		[MarshalAs(UnmanagedType.LPStr)] public string pNameAlgorithm;
		public IntPtr pAlgorithmPacket;
		public IntPtr pKey;
		public IntPtr pOtherData;
		public uint dwCreateTime;
		public uint dwExpireTime;
		public ushort wMode;
		public ushort wError;
		public ushort wKeyLength;
		public ushort wOtherLength;
		public byte cAlgNameLength;
		/// <summary>
		/// A native BOOL, which is 4 bytes, so it is declared as int and not bool.
		/// </summary>
		public int bPacketPointers;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_TSIG_DATA
	{
		[MarshalAs(UnmanagedType.LPStr)] public string pNameAlgorithm;
		public IntPtr pAlgorithmPacket;
		public IntPtr pSignature;
		public IntPtr pOtherData;
		/// <summary>
		/// A 64-bit time value, unlike the 32-bit times of DNS_TKEY_DATA.
		/// </summary>
		public long i64CreateTime;
		public ushort wFudgeTime;
		public ushort wOriginalXid;
		public ushort wError;
		public ushort wSigLength;
		public ushort wOtherLength;
		public byte cAlgNameLength;
		public int bPacketPointers;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_WINS_DATA
	{
		public uint dwMappingFlag;
		public uint dwLookupTimeout;
		public uint dwCacheTimeout;
		public uint cWinsServerCount;
		/// <summary>
		/// The first of cWinsServerCount addresses; the others lie after it in unmanaged memory.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 1)] public uint[] WinsServers;
	}

	[StructLayout(LayoutKind.Sequential)]
	public struct DNS_LOC_DATA
	{
		public ushort wVersion;
		public ushort wSize;
		public ushort wHorPrec;
		public ushort wVerPrec;
		public uint dwLatitude;
		public uint dwLongitude;
		public uint dwAltitude;
	}
}
