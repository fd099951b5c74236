using System;
using System.Collections.Generic;

namespace Lifeline.Core;

/// The message kinds. Hello to Buy go from a client to the host, the rest from the host.
public enum Kind : byte
{
	Hello = 1,
	Request,
	Ack,
	Buy,
	Charges,
	Rules,
	Apply,
	State,
	Refused,
}

/// A packet that does not read as its kind says.
public sealed class PacketFormatException : Exception
{
	public PacketFormatException(string message) : base(message) { }
}

/// Puts fields into a packet, little-endian.
internal sealed class PacketWriter
{
	private readonly List<byte> _bytes = new();

	public void Byte(byte v) => _bytes.Add(v);
	public void UShort(ushort v)
	{
		_bytes.Add((byte)v);
		_bytes.Add((byte)(v >> 8));
	}
	public void Bool(bool v) => _bytes.Add(v ? (byte)1 : (byte)0);
	public void Float(float v)
	{
		var bits = BitConverter.SingleToInt32Bits(v);
		for (var shift = 0; shift < 32; shift += 8)
			_bytes.Add((byte)(bits >> shift));
	}
	public byte[] ToArray() => _bytes.ToArray();
}

/// Takes fields out of a packet in the order PacketWriter put them. Anything that does not fit
/// throws PacketFormatException.
internal sealed class PacketReader
{
	private readonly byte[] _data;
	private int _at;

	public PacketReader(byte[] data) => _data = data;

	public bool HasMore => _at < _data.Length;

	public byte Byte() => _at < _data.Length ? _data[_at++] : throw new PacketFormatException("packet too short");
	// Operands are evaluated left to right, so the low byte is read first.
	public ushort UShort() => (ushort)(Byte() | Byte() << 8);
	public bool Bool() => Byte() switch
	{
		0 => false,
		1 => true,
		_ => throw new PacketFormatException("bad bool"),
	};
	public float Float() => BitConverter.Int32BitsToSingle(Byte() | Byte() << 8 | Byte() << 16 | Byte() << 24);

	// A count byte; one above max is refused before anything is allocated for it.
	public int Count(int max)
	{
		int n = Byte();
		return n <= max ? n : throw new PacketFormatException("count above " + max);
	}
}
