/*
 * Holds objects as serialized strings in a List<string> tied to a site id, with a factory whose
 * three overloads mirror the constructors. Serialize and Deserialize move the whole list to and
 * from one "|"-separated string. ToJavaScriptArrayString rebuilds each object through
 * ISPObjectFactory and emits a JavaScript array literal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Jaldevex.Common
{
	/// <summary>
	/// The interlayer for better dependency injection and testablity
	/// </summary>
	public class SPObjectCollectionFactory : ISPObjectCollectionFactory
	{
		public SPObjectCollection NewInstance(Guid siteID)
		{
			return new SPObjectCollection(siteID);
		}

		public SPObjectCollection NewInstance(IEnumerable<string> collection, Guid siteID)
		{
			return new SPObjectCollection(collection, siteID);
		}

		public SPObjectCollection NewInstance(int capacity, Guid siteID)
		{
			return new SPObjectCollection(capacity, siteID);
		}
	}


	public class SPObjectCollection : List<string>
	{
		public delegate string SPObjectToJavaScriptHandler(SPObject obj);

		private const char OBJECT_SEPARATOR = '|';
		private ISPObjectFactory _objectSerializer;
		private Guid _siteID = Guid.Empty;

		
		public SPObjectCollection(Guid siteID)
		{
			_siteID = siteID;
		}

		public SPObjectCollection(IEnumerable<string> collection, Guid siteID) : base(collection)
		{
			_siteID = siteID;
		}

		public SPObjectCollection(int capacity, Guid siteID) : base(capacity)
		{
			_siteID = siteID;
		}


		/// <summary>
		/// Appends to any existing entries rather than replacing them; empty pieces are skipped, so
		/// null or "" adds nothing.
		/// </summary>
		public void Deserialize(string serialisedString)
		{
			if (!String.IsNullOrEmpty(serialisedString))
			{
				string[] serializedObjs = serialisedString.Split(OBJECT_SEPARATOR);

				foreach(string serializedObj in serializedObjs)
				{
					if (!String.IsNullOrEmpty(serializedObj))
					{
						Add(serializedObj);
					}
				}
			}
		}

		/// <summary>
		/// Appends the separator after every entry, so ["a","b"] gives "a|b|"; Deserialize drops
		/// the trailing empty piece.
		/// </summary>
		public string Serialize()
		{
			StringBuilder sb = new StringBuilder();

			foreach(string serializedObj in this)
			{
				sb.Append(serializedObj + OBJECT_SEPARATOR);
			}
			return sb.ToString();
		}

		public string ToJavaScriptArrayString()
		{
			return ToJavaScriptArrayString(obj => obj.ToJavaScript());
		}

		/// <summary>
		/// Each object is deserialized with SiteID and disposed after the handler runs. Empty
		/// handler results are skipped, and the last comma is trimmed only if something was
		/// written. Example: results "x", "" and "y" give "[x,y]".
		/// </summary>
		public string ToJavaScriptArrayString(SPObjectToJavaScriptHandler handler)
		{
			if (this.Count > 0)
			{
				StringBuilder sb = new StringBuilder();
				sb.Append("[");

				int lengthbeforeloop = sb.Length;

				foreach (string serializedObj in this)
				{
					using (SPObject obj = ObjectFactory.Deserialize(serializedObj, SiteID))
					{
						string javaScript = handler(obj);
						if (!String.IsNullOrEmpty(javaScript))
						{
							sb.Append(javaScript);
							sb.Append(",");
						}
					}
				}

				if (sb.Length > lengthbeforeloop)
				{
					sb.Remove(sb.Length - 1, 1);
				}
				sb.Append("]");
				return sb.ToString();
			}
			else
				return "[]";
		}

		/// <summary>
		/// Created on first use; virtual so a subclass can supply another factory.
		/// </summary>
		protected virtual ISPObjectFactory ObjectFactory
		{
			get
			{
				if (_objectSerializer == null)
				{
					_objectSerializer = new SPObjectFactory();
				}
				return _objectSerializer;
			}
		}

		public Guid SiteID
		{
			get { return _siteID; }
		}
	}
}
