/*
 * Keeps an ordered, growable list of BodyPart objects on top of an ArrayList. It exposes
 * ICollection plus list-style members, so callers can index, insert, remove and enumerate parts.
 * Each member forwards straight to the inner list, so order, duplicates and index rules are those
 * of ArrayList, and ToString joins the parts' own text.
 */
using System;
using System.Collections;

namespace MAPI.NET.Mime
{
	/// <summary>
	/// Document: [NS1] IMF draft-ietf-drums-msg-fmt-09.txt
	/// Functionality: Used to hold a collection of BodyParts.
	/// </summary>
	public class BodyParts : MarshalByRefObject, ICollection
	{
        /// <summary>
        /// Sole store for the parts; every constructor assigns it, so it is not null once the
        /// object exists.
        /// </summary>
        private ArrayList bodyPartList = null;


        public BodyParts()
        {
            bodyPartList = new ArrayList();
        }

        public BodyParts(int size)
        {		
            bodyPartList = new ArrayList( size ); 
        }

        /// <summary>
        /// Copies the references from the given collection in its enumeration order; the items are
        /// not checked to be BodyPart objects.
        /// </summary>
        public BodyParts( ICollection collection ) 
        {
            bodyPartList = new ArrayList( collection );
        }

        #region ICollection Members
        public bool IsSynchronized
        {
            get { return bodyPartList.IsSynchronized; }
        }

        public int Count
        {
            get { return bodyPartList.Count;}
        }

        public void CopyTo(System.Array array, int index)
        {
            bodyPartList.CopyTo( array, index );
        }

        public void CopyTo(System.Array array)
        {
            bodyPartList.CopyTo( array );
        }

        public object SyncRoot
        {
            get { return bodyPartList.SyncRoot ;}
        }
        #endregion

        #region IEnumerable
        public IEnumerator GetEnumerator()
        {
            return bodyPartList.GetEnumerator();
        }
        #endregion

        #region IList
        public bool IsReadOnly
        {
            get{ return false; }
        }

        public BodyPart this[int index]
        {
            // Casts on read, so an item that is not a BodyPart, which can only arrive through the
            // ICollection constructor, throws InvalidCastException here.
            get{ return (BodyPart)bodyPartList[ index ]; }
            set{ bodyPartList[ index ] = value; }
        }

        public void RemoveAt(int index)
        {
            bodyPartList.RemoveAt( index );
        }

        public void Insert(int index, BodyPart value)
        {
            bodyPartList.Insert( index, value );
        }

        public void Remove(BodyPart value)
        {
            bodyPartList.Remove( value );
        }

        public bool Contains(BodyPart value)
        {
            return bodyPartList.Contains( value );
        }

        public void Clear()
        {
            bodyPartList.Clear();
        }

        public int IndexOf(BodyPart value)
        {
            return bodyPartList.IndexOf( value );
        }

        /// <summary>
        /// Returns the index ArrayList gives the new part, which is the previous Count; duplicates
        /// are accepted and kept in order.
        /// </summary>
        public int Add(BodyPart value)
        {
            return bodyPartList.Add( value );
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
			foreach(BodyPart item in bodyPartList)
			{
				// Each part's text is followed by CRLF, so three parts give three CRLF-terminated
				// blocks and an empty list gives an empty string.
				Buffer.Append( item.ToString() + "\r\n");
			}

			return Buffer.ToString();
		}
		#endregion       
    }
}
