using System;
using System.Runtime.InteropServices;
using Microsoft.Exchange.Transport.EventInterop;
using Microsoft.Exchange.Transport.EventWrappers;
using MAPI.NET;
using MAPI.NET.Mime;

namespace DraviVex.Events
{
	/// <summary>
	/// SinkBase object.  Base object for sink event handling
	/// </summary>
	[ComVisible(false)]
	public class SinkBase : MarshalByRefObject, IEventIsCacheable
	{
		/// <summary>
		/// Returning without throwing reports S_OK, so the event system may cache this sink.
		/// </summary>
		public void IsCacheable() 
		{

		}

		/// <summary>
		/// Static, so read once at type initialization and shared by every derived sink.
		/// </summary>
		protected static DraviVex.Core.Data.LocalData connection = DraviVex.Core.Data.LocalData.Current;
	}
}
