/*
 * Reads command-line options and starts a Lobby of the requested size. It then reads standard
 * input one line at a time and turns each line into one call on that lobby, printing any result.
 * The first word picks the command, and blank lines and lines starting with # are skipped. The
 * same lobby serves the whole run, and the program ends with code 0 when input runs out.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Example;

// The start: plays the loader's and the game's part around Lifeline, one command a line from standard input.
var with = new List<string>();
int players = 4;
bool client = false;
for (var i = 0; i < args.Length; i++)
{
	if (args[i] == "--with" && i + 1 < args.Length) with.Add(args[++i]);
	else if (args[i] == "--players" && i + 1 < args.Length) players = int.Parse(args[++i]);
	else if (args[i] == "--client") client = true;
	else { Console.Error.WriteLine("usage: Example [--with GUID]... [--players N] [--client]"); return 2; }
}

var lobby = Lobby.Start(players, client, with.ToArray());
Console.WriteLine($"lobby of {players}, player 0 is you ({(client ? "a client" : "the host")}); type help for the commands");
string? line;
while ((line = Console.ReadLine()) != null)
{
	var w = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
	if (w.Length == 0 || w[0].StartsWith('#')) continue;
	float F(int k) => float.Parse(w[k], CultureInfo.InvariantCulture);
	int N(int k) => int.Parse(w[k], CultureInfo.InvariantCulture);
	// Gives the line from word k on, with its inner spaces kept, because the split stops after k +
	// 1 pieces: for "term defib buy", Rest(1) is "defib buy".
	string Rest(int k) => line.Trim().Split(' ', k + 1, StringSplitOptions.RemoveEmptyEntries)[k];
	// A bad number, a missing word or a refused call prints its message after a question mark, and
	// the loop goes on; any other exception ends the program.
	try
	{
		switch (w[0])
		{
		// A third word of nobody makes the death leave no body.
		case "kill": lobby.Kill(N(1), !(w.Length > 2 && w[2] == "nobody")); break;
		case "at": lobby.At(N(1), F(2), F(3), F(4)); break;
		case "aim": lobby.Aim(N(1)); break;
		case "hold": Console.WriteLine(lobby.Hold(F(1))); break;
		case "wait": lobby.Wait(F(1)); break;
		case "term": Console.WriteLine(lobby.Term(Rest(1))); break;
		case "credits": lobby.Terminal.groupCredits = N(1); break;
		case "set": lobby.Set(w[1], w[2], Rest(3)); break;
		case "endround": lobby.EndRound(); break;
		case "net": lobby.Net(ulong.Parse(w[1]), Rest(2)); break;
		case "status": Console.WriteLine(lobby.Status()); break;
		default:
			Console.WriteLine("commands: kill S [nobody] | at S X Y Z | aim S | hold SECONDS | wait SECONDS | term TEXT"
				+ " | credits N | set SECTION KEY VALUE | endround | net FROM TEXT | status");
			break;
		}
	}
	catch (Exception e) when (e is FormatException or IndexOutOfRangeException or InvalidOperationException)
	{
		Console.WriteLine("? " + e.Message);
	}
}
return 0;
