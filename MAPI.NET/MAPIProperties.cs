using System;
using System.IO;

namespace MAPI.NET
{
	/// <summary>
	/// Represents a collection of MAPIProperties.
	/// </summary>
	public class MAPIProperties : MarshalByRefObject
	{
		private MAPIProperty[] properties;
		public MAPIProperty[] Properties
		{
			get { return properties; }
		}

		internal int rawLength;
		public int RawLength
		{
			get { return rawLength; }
		}

		/// <summary>
		/// Initializes a new instance of the MAPIProperties class with the specified
		/// byte array and offset.
		/// </summary>
		/// <param name="buffer">Buffer to get data from.</param>
		/// <param name="offset">Offset counter.</param>
		public MAPIProperties(byte[] buffer, int offset)
		{
			// Kept to work out how many bytes this block took, stored in rawLength.
			int oldOffset = offset;

			// The block starts with a 4-byte property count, followed by the properties packed one
			// after another.
			int number = Utils.GetU32(buffer, offset);
			offset += 4;

			// Every property takes at least 4 bytes (type and id).
			if (number < 0 || number > (buffer.Length - offset) / 4)
			{
				throw new IOException("Invalid MAPI property count: " + number);
			}

			properties = new MAPIProperty[number];
			for ( int i = 0; i < number; i++ )
			{
				int type,id,multiValue = 1;
				MAPIPropertyName mapiPropName = null;

				type = Utils.GetU16(buffer, offset);
				offset += 2;

				// Bit 0x1000 marks a multi-valued type; it is stripped so the switches below see
				// the base type.
				bool isMultipleType = (type & (int)MAPIPropertyType.MV_FLAG) != 0;
				int multipleFlag = type & (int)MAPIPropertyType.MV_FLAG;
				type &= ~(int)MAPIPropertyType.MV_FLAG;

				switch( type )
				{
					case (int)MAPIPropertyType.PT_STRING:
					case (int)MAPIPropertyType.PT_UNICODE_STRING:
					case (int)MAPIPropertyType.PT_OBJECT:
					case (int)MAPIPropertyType.PT_BINARY:
						// Variable-length types always carry a value count, even when they hold a
						// single value.
						isMultipleType = true;
						break;
				}

				id = Utils.GetU16(buffer, offset);
				offset += 2;
			
				// IDs from 0x8000 to 0xFFFE are named properties; their name block sits between
				// the ID and the values.
				if (id >= 0x8000 && id <= 0xFFFE)
				{
					MAPIPropertyName propName = new MAPIPropertyName( buffer , offset );
					offset += propName.RawLength;
					mapiPropName = propName;

				}
				if (isMultipleType)
				{
					multiValue = Utils.GetU32(buffer, offset);
					offset += 4;
					// Each value takes at least one byte, so a count larger than the remaining
					// bytes cannot be valid.
					if (multiValue < 0 || multiValue > buffer.Length - offset)
					{
						throw new IOException("Invalid MAPI value count: " + multiValue);
					}
				}
				MAPIValue[] values = new MAPIValue[multiValue];
				for (int j=0;j<values.Length;j++)
				{
					switch (type)
					{
						case (int)MAPIPropertyType.PT_NULL:
							// NULL consumes no bytes and leaves the slot null.
							values[j] = null;
							break;
						case (int)MAPIPropertyType.PT_SHORT:
							values[j] = new MAPIValue((MAPIPropertyType)type, buffer, offset, 2);
							offset +=2;
							break;
						case (int)MAPIPropertyType.PT_INT:
						case (int)MAPIPropertyType.PT_FLOAT:
						case (int)MAPIPropertyType.PT_ERROR:
						case (int)MAPIPropertyType.PT_BOOLEAN:
							values[j] = new MAPIValue((MAPIPropertyType)type, buffer, offset, 4);
							offset +=4;
							break;
						
						case (int)MAPIPropertyType.PT_DOUBLE:
						case (int)MAPIPropertyType.PT_CURRENCY:
						case (int)MAPIPropertyType.PT_APPTIME:
						case (int)MAPIPropertyType.PT_LONGLONG:
						case (int)MAPIPropertyType.PT_SYSTIME:
							values[j] = new MAPIValue((MAPIPropertyType)type, buffer, offset, 8);
							offset +=8;
							break;
						
						case (int)MAPIPropertyType.PT_OBJECT:
						case (int)MAPIPropertyType.PT_STRING:
						case (int)MAPIPropertyType.PT_UNICODE_STRING:
						case (int)MAPIPropertyType.PT_BINARY:
							int length = Utils.GetU32(buffer, offset);
							offset +=4;
							if (length < 0 || length > buffer.Length - offset)
							{
								throw new IOException("Invalid MAPI value length: " + length);
							}
							// The value is read before the length is padded, so it keeps its true
							// length while the offset skips the padding. For example, length 5
							// advances the offset by 8.
							values[j] = new MAPIValue((MAPIPropertyType)type, buffer, offset, length);
							// Make sure we allign to a 4 byte boundary.
							if((length % 4) != 0)
							{
								length+=(4-( length % 4));
							}
							offset +=length;
							break;
						case (int)MAPIPropertyType.PT_CLSID:
							// A CLSID is a 16-byte GUID.
							values[j] = new MAPIValue((MAPIPropertyType)type, buffer, offset, 16);
							offset +=16;
							break;
						default:
							throw new IOException("Unknown MAPI type: " + type);
					}
				}
				// The property keeps the multi-valued flag so that GetBytes writes it back.
				properties[i] = new MAPIProperty((MAPIPropertyType)(type | multipleFlag), (MAPIPropertyID)id, mapiPropName, values);
			}
			// Bytes consumed from the starting offset, including the count and all padding.
			rawLength = offset - oldOffset;
		}
		/// <summary>
		/// Initializes a new instance of the MAPIProperties class with the specified
		/// properties.
		/// </summary>
		/// <param name="properties">Array of properties.</param>
		public MAPIProperties( MAPIProperty[] properties )
		{
			this.properties = properties;
		}
		public MAPIProperties()
		{
			properties = new MAPIProperty[0];
		}
		/// <summary>
		/// Returns the MAPI Property that corresponds to the specified MAPIPropertyID.
		/// </summary>
		/// <param name="id">MAPIPropertyID of the MAPIProperty to find.</param>
		/// <returns>MAPIProperty that match the specified MAPIPropertyID.</returns>
		public MAPIProperty GetProperty( MAPIPropertyID id )
		{
			return MAPIProperty.FindProperty( properties , id );
		}
		/// <summary>
		/// Returns the required value of the MAPIProperty , indicated by the 
		/// specified MAPIPropertyID.
		/// </summary>
		/// <param name="id">MAPIPropertyID of the MAPIProperty to find.</param>
		/// <returns>Required MAPIProperty value.</returns>
		public object GetPropertyValue( MAPIPropertyID id )
		{
			object val = null;
			MAPIProperty MAPIProp = GetProperty( id );
			if (MAPIProp != null)
			{
				val = MAPIProp.Value;
			}
			return val;
		}

		/// <summary>
		/// Sets the value of the required MAPIProperty , indicated by the 
		/// specified MAPIProperty ID.
		/// </summary>
		/// <param name="id">MAPIProperty ID of the required MAPIProperty to set.</param>
		/// <param name="value">Value to set for the MAPIProperty.</param>
		public void SetPropertyValue( MAPIPropertyID id , object value )
		{
			MAPIProperty MapiProp = GetProperty( id );
			if ( MapiProp != null )
			{
				MapiProp.Value = value;
			}
			else
			{
				throw new Exception("Property not Found");
			}
		}
	
		/// <summary>
		/// Adds a MAPIProperty to the list of MAPIProperties.
		/// </summary>
		/// <param name="id">MAPIProperty ID of the MAPIProperty to add.</param>
		/// <param name="type">MAPIPropertyType of the MAPIProperty.</param>
		/// <param name="values">Value set for the MAPIProperty.</param>
		public void AddProperty(MAPIPropertyID id, MAPIPropertyType type, object[] values)
		{
			// Each add builds a new array one larger, so adds cost a full copy and the new
			// property always goes last.
			MAPIProperty[] newProperties = new MAPIProperty[this.properties.Length + 1];
			MAPIValue[] propValue = new MAPIValue[values.Length];
			for( int i = 0; i < values.Length; i++ )
			{
				propValue[i] = new MAPIValue(type, values[i]);
			}
			newProperties[this.properties.Length] = new MAPIProperty( type, id, propValue );
			Array.Copy(this.properties, 0, newProperties, 0, this.properties.Length);
			this.properties = newProperties;
		}
		/// <summary>
		/// Adds a MAPIProperty to the list of MAPIProperties.
		/// </summary>
		/// <param name="id">MAPIProperty ID of the MAPIProperty to add.</param>
		/// <param name="type">MAPIPropertyType of the MAPIProperty.</param>
		/// <param name="value">Value set for the MAPIProperty.</param>
		public void AddProperty(MAPIPropertyID id, MAPIPropertyType type, object value)
		{
			MAPIProperty[] newProperties = new MAPIProperty[this.properties.Length + 1];
			MAPIValue[] propValue = new MAPIValue[1];
			propValue[0] = new MAPIValue(type, value);
			// The value is set again through the property after construction, so its setter also
			// runs.
			propValue[0].Value = value;
			newProperties[this.properties.Length] = new MAPIProperty( type, id , propValue );
			Array.Copy(this.properties, 0, newProperties, 0, this.properties.Length);
			this.properties = newProperties;
		}

		/// <summary>
		/// Adds a MAPIProperty to the list of MAPIProperties.
		/// </summary>
		/// <param name="id">MAPIProperty ID of the MAPIProperty to add.</param>
		/// <param name="name">Name of the MAPIProperty.</param>
		/// <param name="type">MAPIPropertyType of the MAPIProperty.</param>
		/// <param name="values">Value set for the MAPIProperty.</param>
		public void AddProperty(MAPIPropertyID id, MAPIPropertyName name, MAPIPropertyType type, object[] values)
		{
			MAPIProperty[] newProperties = new MAPIProperty[this.properties.Length + 1];
			MAPIValue[] propValue = new MAPIValue[values.Length];
			for( int i = 0; i < values.Length; i++ )
			{
				propValue[i] = new MAPIValue(type, values[i]);
			}
			newProperties[this.properties.Length] = new MAPIProperty( type, id, name, propValue );
			Array.Copy(this.properties, 0, newProperties, 0, this.properties.Length);
			this.properties = newProperties;
		}

		/// <summary>
		/// Adds a MAPIProperty to the list of MAPIProperties.
		/// </summary>
		/// <param name="id">MAPIProperty ID of the MAPIProperty to add.</param>
		/// <param name="name">Name of the MAPIProperty.</param>
		/// <param name="type">MAPIPropertyType of the MAPIProperty.</param>
		/// <param name="value">Value set for the MAPIProperty.</param>
		public void AddProperty(MAPIPropertyID id, MAPIPropertyName name, MAPIPropertyType type, object value)
		{
			MAPIProperty[] newProperties = new MAPIProperty[this.properties.Length + 1];
			MAPIValue[] propValue = new MAPIValue[1];
			propValue[0] = new MAPIValue(type, value);
			propValue[0].Value = value;
			newProperties[this.properties.Length] = new MAPIProperty( type, id , name, propValue );
			Array.Copy(this.properties, 0, newProperties, 0, this.properties.Length);
			this.properties = newProperties;
		}

		/// <summary>
		/// Removes the required MAPIProperty from the list of MAPIProperties.
		/// </summary>
		/// <param name="id">MAPIProperty ID of the MAPIProperty to remove.</param>
		public void RemoveProperty(MAPIPropertyID id)
		{
			// Removes every property with this ID, not just the first; properties keep their
			// order.
			int i = 0;
			System.Collections.ArrayList arr = new System.Collections.ArrayList();
			while(i < this.properties.Length)
			{
				if(this.properties[i].ID != id)
				{
					arr.Add(this.properties[i]);
				}
				i = i + 1;
			}
			this.properties = (MAPIProperty[])arr.ToArray(typeof(MAPIProperty));
		}

		internal byte[] GetBytes()
		{
			MemoryStream stream = new MemoryStream();

			// Counts and lengths are written least significant byte first, matching the reads in
			// the parsing constructor.
			stream.WriteByte( (byte)(properties.Length & 0xFF) );
			stream.WriteByte( (byte)((properties.Length >> 8) & 0xFF) );
			stream.WriteByte( (byte)((properties.Length >> 16) & 0xFF) );
			stream.WriteByte( (byte)((properties.Length >> 24) & 0xFF) );


			for( int i = 0; i < properties.Length; i++ )
			{
				MAPIProperty prop = properties[i];
				MAPIPropertyType type = prop.Type;

				// Must mirror the parser: these four types always get a value count written, or
				// the block cannot be read back.
				bool isMV = (prop.Type & MAPIPropertyType.MV_FLAG) != 0;
				
				switch( prop.Type )
				{
					case MAPIPropertyType.PT_OBJECT:
					case MAPIPropertyType.PT_STRING:
					case MAPIPropertyType.PT_UNICODE_STRING:
					case MAPIPropertyType.PT_BINARY:
						isMV = true;
						break;
				}

				stream.WriteByte( (byte)(((int)type) & 0xFF) );
				stream.WriteByte( (byte)((((int)type) >> 8) & 0xFF) );

				stream.WriteByte( (byte)(((int)prop.ID) & 0xFF) );
				stream.WriteByte( (byte)((((int)prop.ID) >> 8) & 0xFF) );

				// The name block goes right after the ID, for the same ID range the parser treats
				// as named; such a property needs a Name set.
				if (((int)prop.ID) >= 0x8000 && ((int)prop.ID) <= 0xFFFE)
				{
					byte[] b = prop.Name.GetBytes();
					stream.Write(b, 0, b.Length);
				}
				

				if( isMV )
				{
					stream.WriteByte( (byte)(prop.Values.Length & 0xFF) );
					stream.WriteByte( (byte)((prop.Values.Length >> 8) & 0xFF) );
					stream.WriteByte( (byte)((prop.Values.Length >> 16) & 0xFF) );
					stream.WriteByte( (byte)((prop.Values.Length >> 24) & 0xFF) );		

					switch( prop.Type )
					{
						case MAPIPropertyType.PT_STRING:
						case MAPIPropertyType.PT_UNICODE_STRING:
							int length = 0;
							// UNICODE
							if ( prop.Value != null )
							{
								// The length is figured as UTF-16 with a terminator for both
								// string types. For example, "abc" gives (3 + 1) * 2 = 8.
								length = (prop.Value.ToString().Length+1)*2;
							}
							stream.WriteByte( (byte)(length & 0xFF) );
							stream.WriteByte( (byte)((length >> 8) & 0xFF) );
							stream.WriteByte( (byte)((length >> 16) & 0xFF) );
							stream.WriteByte( (byte)((length >> 24) & 0xFF) );		

							break;
						case MAPIPropertyType.PT_OBJECT:
						case MAPIPropertyType.PT_BINARY:
							length = 0;
							if ( prop.Value != null )
							{
								// Object and binary lengths come only from the first value,
								// written once after the count.
								length = ((byte[])prop.Value).Length;
							}
							stream.WriteByte( (byte)(length & 0xFF) );
							stream.WriteByte( (byte)((length >> 8) & 0xFF) );
							stream.WriteByte( (byte)((length >> 16) & 0xFF) );
							stream.WriteByte( (byte)((length >> 24) & 0xFF) );		

							break;
					}
				}

				// Each value writes its own bytes; any padding has to come from
				// MAPIValue.GetBytes.
				for( int j = 0; j < prop.Values.Length; j++ )
				{
					MAPIValue val = prop.Values[j];
					byte[] valueData = val.GetBytes();
					// Multi-valued strings and binaries carry each value's own length.
					if ((prop.Type & MAPIPropertyType.MV_FLAG) != 0 && (val.Value is string || val.Value is byte[]) && val.Type != MAPIPropertyType.PT_CLSID)
					{
						int valueLength = (val.Value is string) ? (((string)val.Value).Length + 1) * 2 : ((byte[])val.Value).Length;
						stream.Write(BitConverter.GetBytes(valueLength), 0, 4);
					}
					stream.Write(valueData, 0, valueData.Length );
				}
			}

			byte[] allData = new byte[stream.Length];
			stream.Position = 0;
			stream.Read(allData, 0, allData.Length);
			stream.Close();
			return allData;
		}
	}
}
