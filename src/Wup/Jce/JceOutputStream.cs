/*
 * Encodes Jce fields into a growing in-memory buffer in the order the Write calls are made, which
 * the reader expects to be ascending tag order. ToByteArray returns the bytes written so far. A
 * list of structs is framed as a count followed by each element between begin and end markers, and
 * each element writes its own fields.
 */
using System.Collections;
using System.IO;
using System.Text;

namespace Wup.Jce
{
	// Write data in the Jce format
	public class JceOutputStream
	{
		private MemoryStream ms = new MemoryStream();

		///<summary>
		/// write a list of JceStruct
		///</summary>
		public void Write(object o, int tag)
		{
			IList list = (IList)o;
			WriteHead(JceStruct.LIST, tag);
			// The count goes under tag 0, which JceInputStream reads back through ReadInt(0).
			WriteInt(list.Count, 0);
			foreach (JceStruct element in list)
			{
				WriteHead(JceStruct.STRUCT_BEGIN, 0);
				element.WriteTo(this);
				WriteHead(JceStruct.STRUCT_END, 0);
			}
		}

		///<summary>
		/// write a string; a null one is left out unless it is required
		///</summary>
		public void Write(string s, int tag, bool isRequire)
		{
			if (s == null && !isRequire)
			{
				return;
			}
			byte[] bs = Encoding.UTF8.GetBytes(s);
			// Example: 100 characters of 路 take 300 UTF-8 bytes, too many for one length byte, so
			// the STRING4 form is used.
			if (bs.Length < 256)
			{
				WriteHead(JceStruct.STRING1, tag);
				ms.WriteByte((byte)bs.Length);
			}
			else
			{
				WriteHead(JceStruct.STRING4, tag);
				WriteBigEndian(bs.Length, 4);
			}
			ms.Write(bs, 0, bs.Length);
		}

		public byte[] ToByteArray()
		{
			return ms.ToArray();
		}

		private void WriteInt(int n, int tag)
		{
			// Picks the narrowest form: 0 has no payload, 100 takes one byte and 300 takes two
			// (0x01 0x2C).
			if (n == 0)
			{
				WriteHead(JceStruct.ZERO_TAG, tag);
			}
			else if (n >= sbyte.MinValue && n <= sbyte.MaxValue)
			{
				WriteHead(JceStruct.BYTE, tag);
				WriteBigEndian(n, 1);
			}
			else if (n >= short.MinValue && n <= short.MaxValue)
			{
				WriteHead(JceStruct.SHORT, tag);
				WriteBigEndian(n, 2);
			}
			else
			{
				WriteHead(JceStruct.INT, tag);
				WriteBigEndian(n, 4);
			}
		}

		private void WriteHead(int type, int tag)
		{
			if (tag < 15)
			{
				// Tag 3 with type t becomes the single byte 0x30 | t, while tag 20 needs the
				// two-byte form below.
				ms.WriteByte((byte)((tag << 4) | type));
			}
			else
			{
				ms.WriteByte((byte)(0xF0 | type));
				ms.WriteByte((byte)tag);
			}
		}

		private void WriteBigEndian(int value, int size)
		{
			for (int i = size - 1; i >= 0; --i)
			{
				ms.WriteByte((byte)(value >> (8 * i)));
			}
		}
	}
}
