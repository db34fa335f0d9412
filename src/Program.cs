/*
 * Console entry point that turns a ladder program file into C source, vmMachine code or the .ld2
 * format. Main checks the arguments, picks an output format from the /f: options, derives or takes
 * the output file name, and hands off to one of three routines. Each routine loads the input
 * through a PLC object, then either compiles it in two passes or saves it. The helpers below match
 * abbreviated options and look up an old micro's pin list.
 */
using System;
using System.IO;

internal class Module1
{
	internal static string BoolToString(bool value, string ifTrue, string ifFalse)
	{
		return value ? ifTrue : ifFalse;
	}

	// A literal operand starts with a digit or '-', or is a quoted character such as 'A'; anything
	// else is a variable name.
	internal static bool IsNumber(string operand)
	{
		return operand.Length > 0 && (Char.IsDigit(operand[0]) || operand[0] == '-' || operand[0] == '\'');
	}

	// Micros that a .ld file names on its MICRO= line (names that share a pinout share a row), and
	// their package pins that are digital IO: pin=PORT+BIT, so 2=A0 is bit 0 of port A.
	static readonly string[,] OldMcuTable =
	{
		{ "Microchip PIC16F877 40-PDIP, Microchip PIC16F887 40-PDIP",
		  "2=A0 3=A1 4=A2 5=A3 6=A4 7=A5 8=E0 9=E1 10=E2 15=C0 16=C1 17=C2 18=C3 19=D0 20=D1 21=D2 22=D3 " +
		  "23=C4 24=C5 25=C6 26=C7 27=D4 28=D5 29=D6 30=D7 33=B0 34=B1 35=B2 36=B3 37=B4 38=B5 39=B6 40=B7" },
		{ "Microchip PIC16F876 28-PDIP or 28-SOIC, Microchip PIC16F886 28-PDIP or 28-SOIC",
		  "2=A0 3=A1 4=A2 5=A3 6=A4 7=A5 11=C0 12=C1 13=C2 14=C3 15=C4 16=C5 17=C6 18=C7 " +
		  "21=B0 22=B1 23=B2 24=B3 25=B4 26=B5 27=B6 28=B7" },
		{ "Microchip PIC16F628 18-PDIP or 18-SOIC, Microchip PIC16F88 18-PDIP or 18-SOIC, Microchip PIC16F819 18-PDIP or 18-SOIC",
		  "1=A2 2=A3 3=A4 4=A5 6=B0 7=B1 8=B2 9=B3 10=B4 11=B5 12=B6 13=B7 15=A6 16=A7 17=A0 18=A1" },
		{ "Atmel AVR ATmega8 28-PDIP",
		  "2=D0 3=D1 4=D2 5=D3 6=D4 11=D5 12=D6 13=D7 14=B0 15=B1 16=B2 17=B3 18=B4 19=B5 " +
		  "23=C0 24=C1 25=C2 26=C3 27=C4 28=C5" },
		{ "Atmel AVR ATmega16 40-PDIP, Atmel AVR ATmega32 40-PDIP",
		  "1=B0 2=B1 3=B2 4=B3 5=B4 6=B5 7=B6 8=B7 14=D0 15=D1 16=D2 17=D3 18=D4 19=D5 20=D6 21=D7 " +
		  "22=C0 23=C1 24=C2 25=C3 26=C4 27=C5 28=C6 29=C7 33=A7 34=A6 35=A5 36=A4 37=A3 38=A2 39=A1 40=A0" },
		{ "Atmel AVR ATmega162 40-PDIP",
		  "1=B0 2=B1 3=B2 4=B3 5=B4 6=B5 7=B6 8=B7 10=D0 11=D1 12=D2 13=D3 14=D4 15=D5 16=D6 17=D7 " +
		  "21=C0 22=C1 23=C2 24=C3 25=C4 26=C5 27=C6 28=C7 29=E2 30=E1 31=E0 " +
		  "32=A7 33=A6 34=A5 35=A4 36=A3 37=A2 38=A1 39=A0" },
		{ "Atmel AVR ATmega128 64-TQFP, Atmel AVR ATmega64 64-TQFP",
		  "2=E0 3=E1 4=E2 5=E3 6=E4 7=E5 8=E6 9=E7 10=B0 11=B1 12=B2 13=B3 14=B4 15=B5 16=B6 17=B7 " +
		  "18=G3 19=G4 25=D0 26=D1 27=D2 28=D3 29=D4 30=D5 31=D6 32=D7 33=G0 34=G1 " +
		  "35=C0 36=C1 37=C2 38=C3 39=C4 40=C5 41=C6 42=C7 43=G2 " +
		  "44=A7 45=A6 46=A5 47=A4 48=A3 49=A2 50=A1 51=A0 54=F7 55=F6 56=F5 57=F4 58=F3 59=F2 60=F1 61=F0" },
	};

	// The pins of the micro that the last MICRO= line named, null when the table lacks it.
	internal static string OldMcuPins;

	/// <summary>
	/// Matches the name exactly and case-sensitively against each comma-separated name in a row, so
	/// "Atmel AVR ATmega32 40-PDIP" finds the second name of the ATmega16 row. OldMcuPins is
	/// cleared first, so a failed lookup never keeps an earlier micro's pins.
	/// </summary>
	internal static void FindOldMcu(string micro)
	{
		int index = 0;
		OldMcuPins = null;
		while (index < OldMcuTable.GetLength(0))
		{
			if (Array.IndexOf(OldMcuTable[index, 0].Split(", "), micro) >= 0)
			{
				OldMcuPins = OldMcuTable[index, 1];
				return;
			}

			index = index + 1;
		}

		Console.WriteLine("Unknown micro {0} : its IO list gets no ports", micro);
	}

	internal static bool IsOptionArg(string arg)
	{
		// An option is any argument whose first character is '-' or '/'.
		return arg[0] == '-' || arg[0] == '/';
	}

	/// <summary>
	/// The uppercase letters and non-letters at the start of opt set how much of it must be typed.
	/// "Help" needs only "H", so "/h", "/he" and "/HELP" all match. "F:C" is entirely uppercase or
	/// symbols, so it needs all three characters.
	/// </summary>
	internal static bool MatchOptionArg(string opt, string arg)
	{
		int minLength = 0;
		while (minLength < opt.Length && (!Char.IsLetter(opt[minLength]) || Char.IsUpper(opt[minLength])))
		{
			minLength = minLength + 1;
		}

		bool result;
		// Anything shorter than a prefix character plus one letter, or not starting with '-' or
		// '/', is not an option at all.
		if (arg.Length < 2 || !IsOptionArg(arg))
		{
			result = false;
		}
		else if (arg.Substring(1).Length < minLength)
		{
			result = false;
		}
		else
		{
			// The typed text must be a case-insensitive prefix of opt, so "/helpme" fails even
			// though it is long enough.
			result = opt.StartsWith(arg.Substring(1), StringComparison.InvariantCultureIgnoreCase);
		}

		return result;
	}

	/// <summary>
	/// Scans every argument, including the input and output names, which cannot match because they
	/// do not start with '-' or '/'.
	/// </summary>
	internal static bool HasOptionInArgs(string opt, string[] args)
	{
		int index = 0;
		while (index < args.Length)
		{
			if (MatchOptionArg(opt, args[index]))
			{
				return true;
			}

			index = index + 1;
		}

		return false;
	}

	internal static void DisplayHelp()
	{
		string[] commandLineArgs = Environment.GetCommandLineArgs();

		Console.WriteLine("\nLDmicro Compiler usage : {0} <inputfile> [<outputfile>] [/options]\n\n", Path.GetFileNameWithoutExtension(commandLineArgs[0]));

		Console.WriteLine("\n!! All output files will be overwritted without warning !!");
		Console.WriteLine("\nInput file format accepted :");
		Console.WriteLine("   .ld2 new file format");
		Console.WriteLine("   .ld LDmicro file format (see http://ladder-tools.example/ladder.pl)");
		Console.WriteLine("\nOptions can begin with '-' or '/' :");
		Console.WriteLine("   /? or /help  : display this help screen");
		Console.WriteLine("   /f:c         : output C language skeleton");
		Console.WriteLine("   /f:vm        : output vmMachine code");
		Console.WriteLine("   /f:ld2       : convert .ld file format to .ld2 format");
		Console.WriteLine("\nOutput file format for /f:c output");
		Console.WriteLine("   <outputfile>.h  header file is created");
		Console.WriteLine("   <outputfile>.c  c code file is created");
		Console.WriteLine("\nExperimental version of LDmicroCompiler");
		Console.WriteLine("Feel free to join us and contribute to develop at");
		Console.WriteLine("http://sourceforge.net/projects/ldcompiler/");
	}

	/// <summary>
	/// Blocks until a key is pressed. Main calls it on every path, so the console window stays
	/// readable.
	/// </summary>
	internal static void WaitKey()
	{
		Console.WriteLine("... press any key");

		Console.ReadKey();
	}

	internal static void Compile2VM(
		string InputFileName,
		string OutputFileName,
		string[] args)
	{
		PLC plc = new PLC();
		plc.LoadFromFile(InputFileName);

		// CreateText overwrites an existing output file without asking.
		StreamWriter writer = File.CreateText(OutputFileName);

		PLC_COMPILER_VM compiler = new PLC_COMPILER_VM(writer);

		// The compiler is reset before pass 1. Pass 2 then writes code using what pass 1
		// collected.
		compiler.Reset();
		plc.CompilePass1(compiler);
		plc.CompilePass2VM(compiler, "$mcr");

		// The bits table is appended to the same writer after pass 2, so it must come before
		// Close.
		compiler.DumpBitsTable(writer);

		writer.Close();

		plc.Dispose();
	}

	internal static void Compile2C(
		string InputFileName,
		string OutputFileName,
		string[] args)
	{
		PLC plc = new PLC();
		plc.LoadFromFile(InputFileName);

		// The header takes the output name with its extension replaced by "h". For out.c this
		// gives out.h in the same folder.
		string headerFileName = Path.ChangeExtension(OutputFileName, "h");

		StreamWriter headerWriter = File.CreateText(headerFileName);
		StreamWriter codeWriter = File.CreateText(OutputFileName);

		// Only the header's bare file name is written in the include. The .c and .h files
		// therefore have to stay side by side.
		codeWriter.WriteLine("#include \"{0}\"", Path.GetFileName(headerFileName));
		codeWriter.WriteLine("");

		PLC_COMPILER_C compiler = new PLC_COMPILER_C(headerWriter, codeWriter);

		compiler.Reset();
		plc.CompilePass1(compiler);
		plc.CompilePass2C(compiler, "$mcr");

		// Both writers are closed only after pass 2 has written into them.
		codeWriter.Close();
		headerWriter.Close();

		plc.Dispose();
	}

	internal static void ConvertLD2(
		string InputFileName,
		string OutputFileName,
		string[] args)
	{
		PLC plc = new PLC();
		plc.LoadFromFile(InputFileName);

		Console.WriteLine("Convert to .ld2 file format : {0}", OutputFileName);
		plc.SaveToFile(OutputFileName);

		plc.Dispose();
	}

	internal static int Main(string[] args)
	{
		string InputFileName;
		string OutputFileName;

		int result = 0;

		// Help is shown whenever fewer than two arguments are given. An input file with no /f:
		// option therefore gets help rather than the format error below.
		if (args.Length < 2 || MatchOptionArg("Help", args[0]) || MatchOptionArg("?", args[0]))
		{
			DisplayHelp();

			WaitKey();

			result = -1;
		}
		else if (IsOptionArg(args[0]))
		{
			Console.WriteLine("Error : expected <inputfilename> instead option {0}", args[0]);

			WaitKey();

			result = -1;
		}
		else
		{
			InputFileName = Path.GetFullPath(args[0]);

			if (!File.Exists(InputFileName))
			{
				Console.WriteLine("Error : {0} file not exists", InputFileName);

				WaitKey();

				result = -1;
			}
			else
			{
				// The formats are tested in a fixed order: /f:c, then /f:vm, then /f:ld2. If
				// several are given, the first in that order wins.
				int compileTo = 0;
				if (HasOptionInArgs("F:C", args))
				{
					compileTo = 1;
				}
				else if (HasOptionInArgs("F:VM", args))
				{
					compileTo = 2;
				}
				else if (HasOptionInArgs("F:LD2", args))
				{
					compileTo = 9;
				}
				else
				{
					Console.WriteLine("Error : no output file format /f:xxx specified");

					WaitKey();

					result = -1;

					return result;
				}

				// When the second argument is an option, no output name was given. The input path
				// then gets the format's extension, so prog.ld with /f:vm becomes prog.VM.
				if (IsOptionArg(args[1]))
				{
					switch (compileTo)
					{
						case 1:
							OutputFileName = Path.ChangeExtension(InputFileName, "C");
							break;

						case 2:
							OutputFileName = Path.ChangeExtension(InputFileName, "VM");
							break;

						case 9:
							OutputFileName = Path.ChangeExtension(InputFileName, "LD2");
							break;

						default:
							OutputFileName = Path.ChangeExtension(InputFileName, "txt");
							break;
					}
				}
				else
				{
					OutputFileName = args[1];
				}

				switch (compileTo)
				{
					case 1:
						Compile2C(InputFileName, OutputFileName, args);
						break;

					case 2:
						Compile2VM(InputFileName, OutputFileName, args);
						break;

					case 9:
						ConvertLD2(InputFileName, OutputFileName, args);
						break;
				}

				WaitKey();

				// Success returns 0, and every error path above returns -1.
				result = 0;
			}
		}

		return result;
	}
}
