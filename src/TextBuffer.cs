/*
 * A mutable text buffer over a StringBuilder, with extra overloads that treat bytes as characters.
 * Convert.ToChar maps each byte to the char with the same code (0–255). ByteAt converts back and
 * throws OverflowException for any char above 255. Slice copies the selected text into a new,
 * independent TextBuffer.
 */
using System;
using System.Text;

namespace EASendMail
{

internal sealed class TextBuffer
{
    private StringBuilder buffer = new StringBuilder();
    public TextBuffer()
    {       
    }

	/// <summary>
	/// Linear scan from the start; returns the first matching index, or -1 when the buffer is empty
	/// or has no match.
	/// </summary>
	public int IndexOf(char b)
	{
        int result = -1;
        int count = buffer.Length;
        for(int i=0;i<count;i++)
        {
            if (b == buffer[i])
            {
                result = i;
                break;
            }
        }
        return result;
	}

	public int IndexOf(byte b)
	{
        return IndexOf(Convert.ToChar(b));
	}

    /// <summary>
    /// Scans from the end, so it returns the highest matching index, or -1.
    /// </summary>
    public int LastIndexOf(char b)
	{
        int result = -1;
        int count = buffer.Length;
        for(int i=count - 1; i>= 0; i--)
        {
            if (b == buffer[i])
            {
                result = i;
                break;
            }
        }
        return result;
	}

    public int LastIndexOf(byte b)
	{
        return LastIndexOf(Convert.ToChar(b));
	}

    public int Length()
    {
        return buffer.Length;
    }

    /// <summary>
    /// Removes every character but keeps the StringBuilder, so its capacity can be reused.
    /// </summary>
    public void Clear()
    {
        buffer.Remove(0, buffer.Length);
    }

    public void Remove(int startIndex, int count)
    {
        buffer.Remove(startIndex, count);
    }

    public void Insert(int index, String value)
    {
        buffer.Insert(index, value);
    }

    public void Insert(int index, char value)
    {
        buffer.Insert(index, value);
    }

    public void Insert(int index, byte value)
    {
        buffer.Insert(index, Convert.ToChar(value));
    }

    public void EnsureCapacity(int capacity)
    {
        buffer.EnsureCapacity(capacity);
    }

    /// <summary>
    /// The result holds a copy, so changes to either buffer do not affect the other.
    /// </summary>
    public TextBuffer Slice(int pos, int length)
    {
        TextBuffer nstream = new TextBuffer();
        nstream.Append(GetText(pos, length));
        return nstream;
    }

    public TextBuffer Slice(int pos)
    {
        TextBuffer nstream = new TextBuffer();
        nstream.Append(GetText(pos));
        return nstream;
    }

    public String GetText(int startIndex, int length)
    {
        return buffer.ToString(startIndex, length);
    }

    /// <summary>
    /// A pos equal to Length returns an empty string.
    /// </summary>
    public String GetText(int pos)
    {
        return buffer.ToString(pos, buffer.Length - pos);
    }

    public void Append(String value)
    {
        buffer.Append(value);
    }

    public void Append(String value, int startIndex, int length)
    {
        buffer.Append(value.Substring(startIndex, length));
    }

    public void Append(Char value)
    {
        buffer.Append(value);
    }

    public void Append(Byte value)
    {
        buffer.Append(Convert.ToChar(value));
    }

    public Char CharAt(int index)
    {
        return buffer[index];
    }

    /// <summary>
    /// A char above 255 makes Convert.ToByte throw OverflowException.
    /// </summary>
    public Byte ByteAt(int index)
    {
        Char ch = buffer[index];
        return Convert.ToByte(ch);
    }

    public override string ToString()
    {
        return buffer.ToString();
    }

}

}
