using System.Text;

namespace Wup.Jce
{
	// Store data for Wup request
	public abstract class JceStruct
	{
		public static int JCE_MAX_STRING_LENGTH = (100 * 1024) * 1024;

		///<summary>
		/// write to output stream
		///</summary>
		public abstract void WriteTo(JceOutputStream _os);
		///<summary>
		/// read from input stream
		///</summary>
		public abstract void ReadFrom(JceInputStream _is);

		public virtual void Display(StringBuilder sb, int level)
		{
		}
	}
}
