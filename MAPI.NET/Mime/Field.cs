using System;
using System.Text;
using System.Collections.Specialized;

namespace MAPI.NET.Mime
{
	/// <summary>
	/// Document: [NS1] IMF draft-ietf-drums-msg-fmt-09.txt
	/// </summary>
	public class Field : MarshalByRefObject
	{
		#region Fields
		// The name portion of the field.
		private string name = "";

		// The main value for the field.
		private string value = "";

		// Any field attributes associated with the name/value pair:
		// I.E. Content-Type: text/plain; charset=us-ascii; name="somefile.ext"
		private NameValueCollection parameters = new NameValueCollection();
		#endregion

		#region Properties
		public string Name
		{
			get{ return name; }
			set{ name = value;}
		}

		public string Value
		{
			get{ return this.value; }
			set{ this.value = value; }
		}
		
		/// <summary>
		/// The setter stores the given collection without copying it, so later changes to it show
		/// up here.
		/// </summary>
		public NameValueCollection Parameters
		{
			get{ return parameters; }
			set{ parameters = value; }
		}
		#endregion

        #region Constructors
        public Field() {}	
        
        public Field( string name, string value)
		{
			this.name = name;
			this.value = value;
        }

        public Field( string name, string value, NameValueCollection parameters )
        {
            this.name = name;
            this.value = value;
            this.parameters = parameters;
        }
        #endregion

        #region Copy
        /// <summary>
        /// Copies the parameter collection, so changes to the copy's parameters do not reach this
        /// field. The name and value strings are shared, which is harmless since strings are
        /// immutable.
        /// </summary>
        public Field Copy()
        {           
            Field newField = new Field( this.Name, this.value );
            foreach( string key in this.parameters.AllKeys )
            {
                // Add on a NameValueCollection joins multi-valued keys with commas, because the
                // indexer returns them comma-separated.
                newField.Parameters.Add( key, this.parameters[ key ] );
            }
            return newField;
        }
        #endregion

		#region ToString
		/// <summary>
		/// Each parameter goes on a folded continuation line after a ";". For example
		/// "Content-Type: text/plain;\r\n\tcharset=us-ascii".
		/// </summary>
		public override string ToString()
		{
			System.Text.StringBuilder Buffer = new System.Text.StringBuilder( this.name + ": " );
			Buffer.Append( this.value );
			for(int i = 0; i < parameters.Count; i++)
			{
				Buffer.Append(";\r\n\t" + parameters.AllKeys[ i ] + "=" + parameters[ i ] );
			}

			return Buffer.ToString();
		}
		#endregion
	}
}
