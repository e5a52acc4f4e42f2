/*
 * Decodes Jce data from a byte array by moving one read position forward through tagged fields.
 * Each field starts with a head: the high nibble is the tag and the low nibble is the type. Each
 * public Read overload first calls HasField, which skips fields with lower tags and then rewinds
 * onto the wanted head, so callers must ask for fields in ascending tag order. Lists of structs
 * are read one element at a time through each element's ReadFrom. After that, any fields the
 * element did not ask for are skipped up to the struct's end marker.
 */
using System;
using System.Collections;
using System.IO;
using System.Text;

namespace Wup.Jce
{
	// Read Jce encoded data
	public class JceInputStream
	{
		/// <summary>
		/// The buffer is never copied or changed; every read and skip works directly on it.
		/// </summary>
		private byte[] buffer;
		/// <summary>
		/// Moves only forward, except when SkipToTag rewinds onto a head it has just peeked at.
		/// </summary>
		private int position = 0;

		public JceInputStream(byte[] bs)
		{
			buffer = bs;
		}

		///<summary>
		/// read a list of JceStruct, each element created from the list's element type
		///</summary>
		public object Read<T>(T o, int tag, bool isRequire)
		{
			if (!HasField(tag, isRequire))
			{
				return o;
			}
			int type = ReadHead(out tag);
			if (type != JceStruct.LIST)
			{
				throw new InvalidDataException("jce: type mismatch, tag: " + tag + ", type: " + type);
			}
			// The element count is its own field with tag 0, placed right after the list head, in
			// whatever integer width the writer chose.
			int size = ReadInt(0);
			// T must be a constructible generic list type such as List<X>, and its first generic
			// argument must be a JceStruct subclass with a parameterless constructor.
			IList list = (IList)Activator.CreateInstance(typeof(T));
			Type elementType = typeof(T).GetGenericArguments()[0];
			for (int i = 0; i < size; ++i)
			{
				JceStruct element = (JceStruct)Activator.CreateInstance(elementType);
				if (ReadHead(out tag) != JceStruct.STRUCT_BEGIN)
				{
					throw new InvalidDataException("jce: list element is no struct");
				}
				element.ReadFrom(this);
				// Consumes any fields the element's ReadFrom left unread, such as those from a
				// newer writer, and then the STRUCT_END head, so the next element starts on its
				// own STRUCT_BEGIN.
				SkipToStructEnd();
				list.Add(element);
			}
			return list;
		}

		///<summary>
		/// read a string
		///</summary>
		public string Read(string s, int tag, bool isRequire)
		{
			if (!HasField(tag, isRequire))
			{
				return s;
			}
			int type = ReadHead(out tag);
			int len;
			if (type == JceStruct.STRING1)
			{
				len = ReadBigEndian(1);
			}
			else if (type == JceStruct.STRING4)
			{
				len = ReadBigEndian(4);
			}
			else
			{
				throw new InvalidDataException("jce: type mismatch, tag: " + tag + ", type: " + type);
			}
			// A four-byte length with its top bit set comes back negative from ReadBigEndian, and
			// this check rejects it.
			if (len < 0 || len > JceStruct.JCE_MAX_STRING_LENGTH)
			{
				throw new InvalidDataException("jce: string too long: " + len);
			}
			s = Encoding.UTF8.GetString(buffer, position, len);
			position += len;
			return s;
		}

		private int ReadInt(int tag)
		{
			// With tag 0, any head counts as reached, so this throws only when the next field is a
			// struct end or the buffer is exhausted.
			HasField(tag, true);
			int type = ReadHead(out tag);
			switch (type)
			{
				case JceStruct.ZERO_TAG:
					return 0;
				case JceStruct.BYTE:
					// The casts sign-extend, so a byte 0xFF gives -1 and 0x8000 read as a short
					// gives -32768.
					return (sbyte)ReadBigEndian(1);
				case JceStruct.SHORT:
					return (short)ReadBigEndian(2);
				case JceStruct.INT:
					return ReadBigEndian(4);
				default:
					throw new InvalidDataException("jce: type mismatch, tag: " + tag + ", type: " + type);
			}
		}

		private int ReadHead(out int tag)
		{
			byte b = buffer[position++];
			tag = b >> 4;
			// A nibble of 15 marks a two-byte head, and the real tag (15 to 255) is in the next
			// byte.
			if (tag == 15)
			{
				tag = buffer[position++];
			}
			return b & 0x0F;
		}

		private int ReadBigEndian(int size)
		{
			if (size > buffer.Length - position)
			{
				throw new InvalidDataException("jce: unexpected end of data");
			}
			int value = 0;
			for (int i = 0; i < size; ++i)
			{
				// Most significant byte first: 0x01 then 0x2C gives 300.
				value = (value << 8) | buffer[position++];
			}
			return value;
		}

		// false when the field is absent and not required
		private bool HasField(int tag, bool isRequire)
		{
			bool found = SkipToTag(tag);
			if (!found && isRequire)
			{
				throw new InvalidDataException("jce: require field not exist, tag: " + tag);
			}
			return found;
		}

		// skip the fields before the tag; false when the field is absent, the head is left unread
		private bool SkipToTag(int tag)
		{
			// Example: asking for tag 4 in a struct with tags 0, 3 and 20 skips tags 0 and 3,
			// stops on tag 20, rewinds onto it and returns false, leaving it for later reads or
			// for SkipToStructEnd.
			while (position < buffer.Length)
			{
				int start = position;
				int headTag;
				int type = ReadHead(out headTag);
				if (type == JceStruct.STRUCT_END || headTag >= tag)
				{
					position = start;
					return type != JceStruct.STRUCT_END && headTag == tag;
				}
				SkipField(type);
			}
			return false;
		}

		private void SkipToStructEnd()
		{
			int tag;
			int type = ReadHead(out tag);
			while (type != JceStruct.STRUCT_END)
			{
				SkipField(type);
				type = ReadHead(out tag);
			}
		}

		private void SkipField(int type)
		{
			int tag;
			int size;
			switch (type)
			{
				case JceStruct.BYTE:
					position += 1;
					break;
				case JceStruct.SHORT:
					position += 2;
					break;
				case JceStruct.INT:
				case JceStruct.FLOAT:
					position += 4;
					break;
				case JceStruct.LONG:
				case JceStruct.DOUBLE:
					position += 8;
					break;
				case JceStruct.STRING1:
				case JceStruct.STRING4:
					size = ReadBigEndian(type == JceStruct.STRING1 ? 1 : 4);
					position += size;
					break;
				case JceStruct.MAP:
				case JceStruct.LIST:
					// A map holds a key and a value per entry, so its count is doubled, and every
					// key, value or list element carries its own head.
					size = ReadInt(0) * (type == JceStruct.MAP ? 2 : 1);
					for (int i = 0; i < size; ++i)
					{
						SkipField(ReadHead(out tag));
					}
					break;
				case JceStruct.STRUCT_BEGIN:
					// Recurses through nested structs until the matching end marker.
					SkipToStructEnd();
					break;
				case JceStruct.STRUCT_END:
				case JceStruct.ZERO_TAG:
					break;
				case JceStruct.SIMPLE_LIST:
					// A simple list has an inner head for its element type, then a byte count, and
					// the bytes are skipped as one block.
					ReadHead(out tag);
					size = ReadInt(0);
					position += size;
					break;
				default:
					throw new InvalidDataException("jce: invalid type: " + type);
			}
		}
	}
}
