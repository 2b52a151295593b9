using System;

namespace MAPI.NET
{
	/// <summary>
	/// Represesents an Outlook MAPIProperty.
	/// </summary>
	public class MAPIProperty : MarshalByRefObject 
	{
		private MAPIPropertyType type;
		/// <summary>
		/// Outlook type of the MAPIProperty.
		/// </summary>
		public MAPIPropertyType Type 
		{
			get { return type; }
			set { type = value; }
		}

		private MAPIPropertyID id;
		/// <summary>
		/// Outlook MAPIProperty ID for the MAPIProperty
		/// </summary>
		public MAPIPropertyID ID 
		{
			get { return id; }
			set { id = value; }
		}

		/// <summary>
		/// Initialize a new MAPIProperty
		/// </summary>
		public MAPIProperty()
		{
		}
		private MAPIValue[] values;
		/// <summary>
		/// Gets the number of values the MAPIProperty holds.
		/// </summary>
		public int Length 
		{
			get 
			{
				if (values != null) 
				{
					return values.Length;
				}
				return 0;
			}
		}
		/// <summary>
		/// Gets/set the array of values the MAPIProperty holds.
		/// </summary>
		public MAPIValue[] Values 
		{
			get { return values; }
			set { values = value; }
		}

		/// <summary>
		/// Initialize a new instance of the MAPIProperty class with the 
		/// specified MAPIPropertyType, MAPIPropertyID and an array of MAPIValues .
		/// </summary>
		/// <param name="type">MAPIPropertyType of the new MAPIProperty.</param>
		/// <param name="id">MAPIPropertyID of the new MAPIProperty.</param>
		/// <param name="values">MAPIValues of the new MAPIProperty.</param>
		public MAPIProperty( MAPIPropertyType type, MAPIPropertyID id, MAPIValue[] values)
		{
			this.type = type;
			this.id = id;
			this.values = values;
		}

		public MAPIProperty( MAPIPropertyType type, MAPIPropertyID id, object value)
		{
			this.type = type;
			this.id = id;
			this.values = new MAPIValue[] {new MAPIValue(type, value)};
		}
		public MAPIProperty( MAPIPropertyType type, MAPIPropertyID id, MAPIPropertyName mapiPropName, MAPIValue[] values)
		{
			this.type = type;
			this.id = id;
			this.values = values;
			this.name = mapiPropName;
		}

		/// <summary>
		/// Gets the System.String representation of the MAPIProperty.
		/// </summary>
		/// <returns>System.String representation of the MAPIProperty.</returns>
		public override String ToString() 
		{
			System.Text.StringBuilder buffer = new System.Text.StringBuilder();
			buffer.Append("MAPIProp:").Append(" type=").Append(this.Type.ToString());
			if(name != null)
				buffer.Append(" name=").Append(this.Name);
			buffer.Append(" ID=").Append(this.ID.ToString());
			if (Length == 0) 
			{
				buffer.Append(" value=").Append("null");
			} 
			else if (Length == 1) 
			{
				buffer.Append(" value=").Append(Values[0]);
			} 
			else 
			{
				foreach (MAPIValue val in Values) 
				{
					// Each value must be non-null with a non-null Value, or this throws.
					buffer.Append(" value=" + val.Value.ToString());
				}
			}
			return buffer.ToString();
		}

		/// <summary>
		/// Provides the value the MAPIProperty holds.
		/// </summary>
		public object Value
		{
			get
			{
				// A null first slot, as a parsed NULL type leaves, reads as null.
				if ( ( Length > 0 ) && ( values[0] != null) ) 
				{
					return values[0].Value;
				}
				return null;
			}
			set 
			{
				// A property without values, or whose first slot is null (a parsed NULL type),
				// gets a new single value of the property's type.
				if ((Length > 0) && (values[0] != null)) 
				{
					values[0].Value = value;
				} 
				else 
				{
					values = new MAPIValue[1];
					values[0] = new MAPIValue(type, value);
					values[0].Value = value;
				}
			}
		}

		private MAPIPropertyName name;
		/// <summary>
		/// Provides the name of the MAPIProperty.
		/// </summary>
		public MAPIPropertyName Name
		{
			get { return name; }
			set { name = value; }
		}

		/// <summary>
		/// Finds a MAPIProperty from a MAPIProperty array , a match being made between
		/// the required MAPIPropertyID and the corressponding MAPIPropertyID present 
		/// in the array.
		/// </summary>
		/// <param name="props">MAPIProperty array.</param>
		/// <param name="id">MAPIPropertyID of the MAPIProperty to find.</param>
		/// <returns>MAPIProperty that matches the specified MAPIPropertyID.</returns>
		public static MAPIProperty FindProperty( MAPIProperty[] props , MAPIPropertyID id )
		{
			// A null array gives null, as does no match; only the first property with the ID is
			// returned.
			for ( int i = 0; ( props != null ) && ( i < props.Length ); i++ )
			{
				if ( props[i].ID == id )
				{
					return props[i];
				}
			}
			return null;
		}
    }
}
