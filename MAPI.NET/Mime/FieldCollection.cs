/*
 * Stores header fields in insertion order and looks them up by name without regard to case. Two
 * ArrayLists run side by side: fieldList holds the Field objects and fieldNameList holds each
 * field's name at the same index. Every mutating member updates both lists at one index to keep
 * them aligned. Name lookups scan fieldNameList for the first case-insensitive match, and reading
 * the string indexer for a name that is not present appends a new field, so a read can grow the
 * collection.
 */
using System;
using System.Text;
using System.Collections;

namespace MAPI.NET.Mime
{
	/// <summary>
	/// Document: [NS1] IMF draft-ietf-drums-msg-fmt-09.txt
	/// Functionality: Used to hold a collection of Fields.
	/// </summary>
	public class FieldCollection : MarshalByRefObject, ICollection
	{
        /// <summary>
        /// Entry i here is the Field whose name is entry i of fieldNameList; the two lists must
        /// always have equal length.
        /// </summary>
        private ArrayList fieldList = null;
		// This is used by index searchers, to preform case insensitive searches.
		private ArrayList fieldNameList = null;


        public FieldCollection()
        {
            fieldList = new ArrayList();
			fieldNameList = new ArrayList();
        }

        public FieldCollection(int size)
        {		
            fieldList = new ArrayList( size );
			fieldNameList = new ArrayList( size );
        }

        public FieldCollection( ICollection collection ) 
        {
            //**** Collect names of fields in new collection
			fieldNameList = new ArrayList();
			// Builds the name list by enumerating the collection, then copies the fields in the
			// same enumeration order, so both lists line up.
			foreach( Field item in collection )
			{
				fieldNameList.Add( item.Name.ToString() );
			}

            //**** Add fields to new collection
            fieldList = new ArrayList( collection );
        }

        #region ICollection Members
        public bool IsSynchronized
        {
            get { return fieldList.IsSynchronized; }
        }

        public int Count
        {
            get { return fieldList.Count;}
        }

        public void CopyTo(System.Array array, int index)
        {
            fieldList.CopyTo( array, index );
        }

        public void CopyTo(System.Array array)
        {
            fieldList.CopyTo( array );
        }

        public object SyncRoot
        {
            get { return fieldList.SyncRoot ;}
        }
        #endregion

        #region IEnumerable
        public IEnumerator GetEnumerator()
        {
            return fieldList.GetEnumerator();
        }
        #endregion

        #region IList
        public bool IsReadOnly
        {
            get{ return false; }
        }

        public Field this[ int index ]
        {
            get{ return (Field)fieldList[ index ]; }
            set
			{
				fieldList[ index ] = value; 
				// Keeps the name list in step with the replaced field.
				fieldNameList[index] = value.Name.ToString();
			}
        }

		public Field this[ string name ]
		{
			get
			{
				int index = GetCaseInsensitiveIndex( name ); 
				if(index >= 0)
				{
					// Return current field that was discovered.
					return (Field)fieldList[ index ];
				}
				else
				{
					// An unknown name is not an error: a Field with that name and a null value is
					// appended to both lists and returned, so presence checks should use
					// ContainsKey rather than this getter.
					Field newField = new Field(name, null);
					int currentIndex = fieldList.Add( newField );
					fieldNameList.Add( name );
					return (Field)fieldList[ currentIndex ];
				}

			}
			set
			{
				// Replaces the first case-insensitive match in place and keeps its position,
				// otherwise appends; the stored name becomes value.Name, which may differ from the
				// lookup name.
				int index = GetCaseInsensitiveIndex( name ); 
				if(index < 0)
				{
					// New field, just append it to the end of the list.
					fieldList.Add( value );
					fieldNameList.Add( value.Name );
				}
				else
				{
					fieldList[ index ] = value;
					fieldNameList[ index ] = value.Name;
				}
			}
		}

        public void RemoveAt(int index)
        {
            fieldList.RemoveAt( index );
			fieldNameList.RemoveAt( index );
        }

        public void Insert(int index, Field value)
        {
            fieldList.Insert( index, value );
			fieldNameList.Insert( index, value.Name.ToString() );
        }

        public void Remove(Field value)
        {
            // Both lists lose the entry at the field's own index, so they stay aligned.
            int index = fieldList.IndexOf( value );
            if (index >= 0)
            {
                RemoveAt( index );
            }
        }

        public bool Contains(Field value)
        {
            // Compares Field objects through ArrayList.Contains, not names; ContainsKey checks by
            // name.
            return fieldList.Contains( value );
        }

		public bool ContainsKey(string name)
		{
			int index = GetCaseInsensitiveIndex( name ); 
			return(index >= 0);
		}

		/// <summary>
		/// Linear scan returning the first index whose name matches once both are lower-cased, so
		/// "content-type" finds "Content-Type"; returns -1 when none does. Later fields with the
		/// same name are reachable only by integer index.
		/// </summary>
		private int GetCaseInsensitiveIndex(string name)
		{	
			// Find a casing insensitive match
			bool foundCase = false;
			int index = 0;
			for(index = 0; index < this.fieldNameList.Count; index++)
			{
				if( fieldNameList[index].ToString().ToLower() == name.ToLower() )
				{
					foundCase = true;
					break;
				}
			}


			if(foundCase == true)
			{
				// Return index of field value  
				return index;
			}
			else
			{
				return -1;
			}
		}

        public void Clear()
        {
            fieldList.Clear();
            fieldNameList.Clear();
        }

        public int IndexOf(Field value)
        {
            return fieldList.IndexOf( value );
        }

        /// <summary>
        /// Fields with duplicate names are allowed; the returned index is the field's position in
        /// both lists.
        /// </summary>
        public int Add(Field value)
        {	
			// Append field name to an arraylist.
			fieldNameList.Add( value.Name.ToString() );

			// Append the actual field to fieldList.
            return fieldList.Add( value );            
        }
        #endregion

        #region IList

        public bool IsFixedSize
        {
            get { return false; }
        }
        #endregion

		#region Function - ToString
		public override string ToString()
		{
			System.Text.StringBuilder Buffer = new System.Text.StringBuilder(); 
			foreach(Field item in fieldList)
			{
				Buffer.Append( item.ToString() + "\r\n");
			}

			return Buffer.ToString();
		}
		#endregion
	}
}
