// Sends one session to the BrivaDex server whose URL is the argument, then closes it.
using System;
using System.Threading;
using BrivaDex;

class Program
{
	static void Main(string[] args)
	{
		BrivaDexObj dex = new BrivaDexObj();
		dex.SetURL(args[0]);
		Console.WriteLine("SetElem(Patient, Name, Smith): " + dex.SetElem("Patient", "Name", "Smith"));
		Console.WriteLine("SetElem(Patient, Age, 42): " + dex.SetElem("Patient", "Age", "42"));
		Console.WriteLine("SetElem(Patient, \"\", x): " + dex.SetElem("Patient", "", "x"));
		dex.StartSession();
		// StartSession posts on its own thread: give the server time to have the post.
		Thread.Sleep(2000);
		dex.CloseSession();
		Thread.Sleep(1000);
		Console.WriteLine("GetLastError: " + dex.GetLastError());
	}
}
