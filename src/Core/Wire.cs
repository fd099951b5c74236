using System;

namespace Lifeline.Core;

/// A packet is the protocol byte, the kind byte, then the message's fields.
public static class Wire
{
	// Changes whenever the packet layout does; a peer with another one is told apart by it.
	public const byte Protocol = 2;

	public static byte[] Encode(Msg m)
	{
		var w = new PacketWriter();
		w.Byte(Protocol);
		w.Byte((byte)m.Kind);
		m.Write(w);
		return w.ToArray();
	}

	/// <summary>
	/// The message, or null. badProtocol is 0 on success and for empty data, the protocol byte of a
	/// packet of another protocol, and Protocol for one of ours that does not read.
	/// </summary>
	public static Msg? TryDecode(byte[] data, out int badProtocol)
	{
		badProtocol = 0;
		if (data == null || data.Length == 0)
			return null;
		badProtocol = data[0];
		if (data[0] != Protocol)
			return null;
		try
		{
			var r = new PacketReader(data);
			r.Byte();
			Msg? m = (Kind)r.Byte() switch
			{
				Kind.Hello => new HelloMsg(),
				Kind.Request => new RequestMsg(),
				Kind.Ack => new AckMsg(),
				Kind.Buy => new BuyMsg(),
				Kind.Charges => new ChargesMsg(),
				Kind.Rules => new RulesMsg(),
				Kind.Apply => new ApplyMsg(),
				Kind.State => new StateMsg(),
				Kind.Refused => new RefusedMsg(),
				_ => null,
			};
			if (m == null)
				return null;
			m.Read(r);
			// Bytes left over mean the sender wrote another layout.
			if (r.HasMore)
				return null;
			badProtocol = 0;
			return m;
		}
		catch (PacketFormatException)
		{
			return null;
		}
	}

	public static bool IsClientToHost(Kind k) => k is Kind.Hello or Kind.Request or Kind.Ack or Kind.Buy;
}

/// The network message carries text, so packets travel as Base64.
public static class WireText
{
	public static string Encode(byte[] bytes) => Convert.ToBase64String(bytes);

	// False for null or text that is not Base64.
	public static bool TryDecode(string text, out byte[] bytes)
	{
		bytes = Array.Empty<byte>();
		if (text == null)
			return false;
		try
		{
			bytes = Convert.FromBase64String(text);
			return true;
		}
		catch (FormatException)
		{
			return false;
		}
	}
}
