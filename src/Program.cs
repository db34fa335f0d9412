using System;
using System.IO;

internal class Module1
{
	internal static string BoolToString(bool value, string ifTrue, string ifFalse)
	{
		return value ? ifTrue : ifFalse;
	}

	internal static bool IsOptionArg(string arg)
	{
		// Throws on an empty string, so callers must ensure arg has at least one character.
		return arg[0] == '-' || arg[0] == '/';
	}

	internal static bool MatchOptionArg(string opt, string arg)
	{
		int minLength = 0;
		// Characters before the first lowercase letter are the mandatory prefix; uppercase letters
		// and non-letters count. For "Help" the minimum is 1, for "F:LD2" it is 5, so "/f:l" does
		// not match.
		while (minLength < opt.Length && (!Char.IsLetter(opt[minLength]) || Char.IsUpper(opt[minLength])))
		{
			minLength = minLength + 1;
		}

		bool result;
		// The length check must come first: IsOptionArg indexes arg[0] and would throw on an empty
		// string.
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
			// Any prefix at least minLength long matches, case-insensitively, so "/he" and "/HELP"
			// both select "Help".
			result = opt.StartsWith(arg.Substring(1), StringComparison.InvariantCultureIgnoreCase);
		}

		return result;
	}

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

		Console.WriteLine("\nLDmicro Compiler usage : {0} <inputfile> [<outputfile>] [/options]\n\n", (object)Path.GetFileNameWithoutExtension(commandLineArgs[0]));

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
		PLC_COMPILER_VM compiler;

		PLC plc = null;
		StreamWriter writer = null;

		compiler = null;

		plc = new PLC();
		plc.LoadFromFile(InputFileName);

		writer = File.CreateText(OutputFileName);

		compiler = new PLC_COMPILER_VM(writer);

		// Reset must precede pass 1, and pass 1 must precede pass 2, which uses what pass 1
		// collected.
		compiler.Reset();
		plc.CompilePass1(compiler);
		plc.CompilePass2VM(compiler, "$mcr");

		// The bits table is written after pass 2, to the same writer, before it is closed.
		compiler.DumpBitsTable(writer);

		writer.Close();

		((IDisposable)plc).Dispose();
	}

	internal static void Compile2C(
		string InputFileName,
		string OutputFileName,
		string[] args)
	{
		PLC plc = null;
		StreamWriter codeWriter = null;
		PLC_COMPILER_C compiler = null;
		StreamWriter headerWriter = null;
		string headerFileName = null;

		headerWriter = null;
		codeWriter = null;
		compiler = null;

		plc = new PLC();
		plc.LoadFromFile(InputFileName);

		// The header shares the output's base name with extension "h"; "out.c" gives "out.h".
		headerFileName = Path.ChangeExtension(OutputFileName, "h");

		headerWriter = File.CreateText(headerFileName);
		codeWriter = File.CreateText(OutputFileName);

		// The code file includes the header by file name only, so both must stay in the same
		// directory.
		codeWriter.WriteLine("#include \"{0}\"", Path.GetFileName(headerFileName));
		codeWriter.WriteLine("");

		compiler = new PLC_COMPILER_C(headerWriter, codeWriter);

		compiler.Reset();
		plc.CompilePass1(compiler);
		plc.CompilePass2C(compiler, "$mcr");

		codeWriter.Close();
		headerWriter.Close();

		((IDisposable)plc).Dispose();
	}

	internal static void ConvertLD2(
		string InputFileName,
		string OutputFileName,
		string[] args)
	{
		PLC plc = null;

		plc = new PLC();
		plc.LoadFromFile(InputFileName);

		Console.WriteLine("Convert to .ld2 file format : {0}", OutputFileName);
		plc.SaveToFile(OutputFileName);

		((IDisposable)plc).Dispose();
	}

	internal static int Main(string[] args)
	{
		string InputFileName;
		string OutputFileName;

		int result = 0;
		InputFileName = null;
		OutputFileName = null;

		// Fewer than two arguments always shows help, so a lone input file is rejected; the second
		// argument may be an option instead of an output name.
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
				int compileTo = 0;
				// Formats are tested in this order, so if several /f options are given, C wins
				// over VM and VM over LD2.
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

					// Returns early because no output kind could be chosen.
					return result;
				}

				// When args[1] is an option, the output name is derived from the input path;
				// "prog.ld" with /f:c gives "prog.C".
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

						// Unreachable here, since compileTo is always 1, 2 or 9 at this point.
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

				// Success is reported once the chosen conversion returns; any exception it throws
				// is not caught here.
				result = 0;
			}
		}

		return result;
	}
}
