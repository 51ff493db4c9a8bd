// Prints whatever string CardLib.GetIDm returns to the console.
System.Console.WriteLine(new ReadFeliCa.CardLib().GetIDm());
