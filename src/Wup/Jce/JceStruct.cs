using System.Text;

namespace Wup.Jce
{
	// Store data for Wup request
	public abstract class JceStruct
	{
		/// <summary>
		/// 100 * 1024 * 1024 = 104857600 characters.
		/// </summary>
		public static int JCE_MAX_STRING_LENGTH = (100 * 1024) * 1024;

		// field types of the Jce format
		public const int BYTE = 0;
		public const int SHORT = 1;
		public const int INT = 2;
		public const int LONG = 3;
		public const int FLOAT = 4;
		public const int DOUBLE = 5;
		public const int STRING1 = 6;
		public const int STRING4 = 7;
		public const int MAP = 8;
		public const int LIST = 9;
		public const int STRUCT_BEGIN = 10;
		public const int STRUCT_END = 11;
		public const int ZERO_TAG = 12;
		public const int SIMPLE_LIST = 13;

		///<summary>
		/// write to output stream
		///</summary>
		public abstract void WriteTo(JceOutputStream _os);
		///<summary>
		/// read from input stream
		///</summary>
		public abstract void ReadFrom(JceInputStream _is);

		/// <summary>
		/// The default writes nothing; subclasses override it to add output.
		/// </summary>
		public virtual void Display(StringBuilder sb, int level)
		{
		}
	}
}
