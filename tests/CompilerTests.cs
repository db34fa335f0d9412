/*
 * Tests the ladder compiler end to end and in its parts. Each job test writes a small .ld program
 * into a per-test temporary directory, runs one of the Module1 jobs (C, VM listing or LD2
 * conversion) and checks the text of the output files. The unit tests call the compiler classes
 * directly to check bit allocation, bit access and option matching. Paths and Walk trace control
 * flow through a VM listing, so that branch tests can check what runs for given bit values instead
 * of matching fixed instruction text.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

// One class, so that no two tests run at once: the micro that FindOldMcu remembers is shared.
public class CompilerTests : IDisposable
{
    /// <summary>
    /// The shared target block, followed by a blank line and an IO LIST that puts Xstart on pin 2
    /// and Ylamp on pin 30. Other tests expect these pins to resolve to PORTA bit 0 and PORTD bit
    /// 7.
    /// </summary>
    const string Pic16F877 = "MICRO=Microchip PIC16F877 40-PDIP\nCYCLE=10000\nCRYSTAL=4000000\nBAUD=2400\n\n" +
                             "IO LIST\n    Xstart at 2\n    Ylamp at 30\nEND\n";
    /// <summary>
    /// An empty argument list, passed to every Module1 job these tests run.
    /// </summary>
    static readonly string[] NoArgs = new string[0];

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own directory, and Dispose
    /// deletes it along with its contents.
    /// </summary>
    readonly string dir = Directory.CreateTempSubdirectory("ladder-").FullName;

    public void Dispose()
    {
        Directory.Delete(dir, true);
    }

    /// <summary>
    /// Indents each line by four spaces inside RUNG/END, so callers add their own extra indent for
    /// nested lines. For example, Rung("OSR") gives "RUNG\n    OSR\nEND\n".
    /// </summary>
    static string Rung(params string[] lines)
    {
        return "RUNG\n" + string.Join("\n", lines.Select(line => "    " + line)) + "\nEND\n";
    }

    /// <summary>
    /// Always writes prog.ld, so a later call in the same test overwrites the program an earlier
    /// call wrote.
    /// </summary>
    string WriteLd(string rungs, string target = Pic16F877)
    {
        string path = Path.Combine(dir, "prog.ld");
        File.WriteAllText(path, "LDmicro0.1\n" + target + "\nPROGRAM\n" + rungs);
        return path;
    }

    /// <summary>
    /// The job also writes prog.h beside prog.c, and several tests read that header after this
    /// returns.
    /// </summary>
    string CompileC(string rungs, string target = Pic16F877)
    {
        string output = Path.Combine(dir, "prog.c");
        Module1.Compile2C(WriteLd(rungs, target), output, NoArgs);
        return File.ReadAllText(output);
    }

    /// <summary>
    /// Takes a path rather than rung text, so the same helper can compile either a prog.ld or a
    /// converted prog.ld2.
    /// </summary>
    string CompileVM(string input)
    {
        string output = Path.Combine(dir, "prog.vm");
        Module1.Compile2VM(input, output, NoArgs);
        return File.ReadAllText(output);
    }

    /// <summary>
    /// The output name is a parameter so that a round trip can read prog.ld2 while writing
    /// again.ld2.
    /// </summary>
    string ConvertLD2(string input, string name)
    {
        string output = Path.Combine(dir, name);
        Module1.ConvertLD2(input, output, NoArgs);
        return File.ReadAllText(output);
    }

    // the VAR:#BIT that the listing's bits table gives a bit
    static string BitOf(string listing, string name)
    {
        // Returns an empty string when the name is not in the table, because a failed Match yields
        // an empty group value.
        return Regex.Match(listing, "; " + Regex.Escape(name) + " = (\\S+)").Groups[1].Value;
    }

    // what a run writes to the console
    static string ConsoleOf(Action run)
    {
        // The original writer is restored in finally, so a run that throws does not leave Console
        // redirected for later tests.
        TextWriter stdout = Console.Out;
        StringWriter console = new StringWriter();
        Console.SetOut(console);
        try
        {
            run();
        }
        finally
        {
            Console.SetOut(stdout);
        }
        return console.ToString();
    }

    // every path through the listing from the line `from` to the next `to`, each as the lines it
    // runs: a skip on a bit in `bits` follows its value, any other skip goes both ways
    static List<string[]> Paths(string listing, string from, string to, Dictionary<string, bool> bits)
    {
        // The section starts at the first occurrence of `from` and is cut at the first `to` after
        // it. A leading "label:" is recorded as the index of its line and then stripped, and each
        // line is trimmed so that its opcode and operand split on the tab.
        string section = listing.Substring(listing.IndexOf(from));
        List<string> lines = new List<string>();
        Dictionary<string, int> labels = new Dictionary<string, int>();
        foreach (string line in section.Substring(0, section.IndexOf(to)).Split('\n'))
        {
            Match label = Regex.Match(line, "^(\\w+):");
            if (label.Success)
                labels[label.Groups[1].Value] = lines.Count;
            lines.Add(line.Substring(label.Length).Trim());
        }
        List<string[]> paths = new List<string[]>();
        Walk(lines, labels, 0, new string[0], bits, paths);
        return paths;
    }

    /// <summary>
    /// Depth-first walk that extends `ran` with each line it passes and adds `ran` to `paths` when
    /// it falls off the end. ToArray gives every branch its own array. A vmGoto sets `at` to the
    /// label's index minus one because the loop increments it, and a label missing from the section
    /// throws. For a skip on an unlisted bit, the taken branch recurses from at+2 and the loop then
    /// continues from at+1. For a listed bit the skip is taken when the value matches the opcode:
    /// with RungTop = true, vmSkipIfBitSet steps past the next line.
    /// </summary>
    static void Walk(List<string> lines, Dictionary<string, int> labels, int at, string[] ran, Dictionary<string, bool> bits, List<string[]> paths)
    {
        for (; at < lines.Count; at++)
        {
            string[] op = lines[at].Split('\t');
            ran = ran.Append(lines[at]).ToArray();
            bool set;
            if (op[0] == "vmGoto")
                at = labels[op[1]] - 1;
            else if (!op[0].StartsWith("vmSkipIf"))
                continue;
            else if (!bits.TryGetValue(op[1], out set))
                Walk(lines, labels, at + 2, ran, bits, paths);
            else if (set == (op[0] == "vmSkipIfBitSet"))
                at++;
        }
        paths.Add(ran);
    }

    // --- the jobs ---

    [Fact]
    public void CompileToC_WritesCodeAndHeader()
    {
        // Compile2C also writes prog.h, and the code includes it first. A normally open contact
        // clears $rung_top when its input is false, and the coil then copies $rung_top.
        string code = CompileC(Rung("CONTACTS Xstart 0", "COIL Ylamp 0 0 0"));
        string header = File.ReadAllText(Path.Combine(dir, "prog.h"));

        Assert.StartsWith("#include \"prog.h\"", code);
        Assert.Contains("if ( !Xstart ) $rung_top = false;", code);
        Assert.Contains("Ylamp = $rung_top;", code);
        Assert.Contains("// MICRO    = Microchip PIC16F877 40-PDIP", header);
        Assert.Contains("void plcTask(void);", header);
    }

    [Fact]
    public void CompileToVM_WritesListingEndingInBitsTable()
    {
        string listing = CompileVM(WriteLd(Rung("CONTACTS Xstart 0", "COIL Ylamp 0 0 0")));
        string[] lines = listing.TrimEnd().Split('\n');

        Assert.Contains(";=== Bits Table ===", lines);
        // Every line after the table marker must start with "; ", so nothing follows the bits
        // table.
        Assert.All(lines.SkipWhile(line => line != ";=== Bits Table ===").Skip(1), line => Assert.StartsWith("; ", line));
        Assert.Contains("; Xstart = PORTA:#Bit0", listing);
        Assert.Contains("; Ylamp = PORTD:#Bit7", listing);
    }

    [Fact]
    public void ConvertToLd2_WritesTheProgramInTheNewFormat()
    {
        // A contact flag of 1 becomes the word "negated" in the LD2 text. The pins are written as
        // PORT:#n, without the Bit prefix the VM listing uses.
        string ld2 = ConvertLD2(WriteLd(Rung("CONTACTS Xstart 1", "COIL Ylamp 0 0 0")), "prog.ld2");

        Assert.StartsWith("LDmicro2.0", ld2);
        Assert.Contains("INPUT Xstart PORTA:#0", ld2);
        Assert.Contains("OUTPUT Ylamp PORTD:#7", ld2);
        Assert.Contains("CONTACTS Xstart negated", ld2);
        Assert.Contains("COIL Ylamp 0 0 0", ld2);
    }

    [Fact]
    public void OptionRules()
    {
        // These cases set the rules: a / or - prefix is required and case is ignored. "/he" is
        // accepted for Help, but "/f:l" is not accepted for F:LD2, and an empty argument does not
        // match. HasOptionInArgs finds the option anywhere in the argument list.
        Assert.True(Module1.MatchOptionArg("F:LD2", "/f:ld2"));
        Assert.True(Module1.MatchOptionArg("F:C", "-F:C"));
        Assert.True(Module1.MatchOptionArg("Help", "/he"));
        Assert.False(Module1.MatchOptionArg("F:LD2", "/f:l"));
        Assert.False(Module1.MatchOptionArg("F:C", "/f:ld2"));
        Assert.False(Module1.MatchOptionArg("Help", "help"));
        Assert.False(Module1.MatchOptionArg("Help", ""));
        Assert.True(Module1.HasOptionInArgs("F:VM", new[] { "prog.ld", "out.vm", "/f:vm" }));
        Assert.False(Module1.HasOptionInArgs("F:VM", new[] { "prog.ld", "/f:c" }));
    }

    // --- the rules the jobs rest on ---

    [Fact]
    public void BitAllocation_PacksEightBitsToAVarWithoutDuplicates()
    {
        // Nine bits fill PlcBits0 bits 0 to 7 and spill into PlcBits1 bit 0. Adding b1 again
        // reports a duplicate on the console. The one-shot name comes back as b9, placed right
        // after b8.
        StringWriter table = new StringWriter();
        PLC_COMPILER_VM compiler = new PLC_COMPILER_VM(table);
        compiler.Reset();
        for (int i = 0; i < 9; i++)
        {
            compiler.AllocateBit("b" + i);
        }
        compiler.AllocateBit("B0");
        Assert.Contains("*ERROR* Duplicate symbol b1", ConsoleOf(() => compiler.AddBit("b1", 1, "Other", "Bit0")));
        string oneShot = compiler.AllocateBitOneShot("b");
        compiler.DumpBitsTable(table);
        string listing = table.ToString();

        Assert.Contains("; b7 = PlcBits0:#Bit7", listing);
        Assert.Contains("; b8 = PlcBits1:#Bit0", listing);
        Assert.Single(Regex.Matches(listing, "; b0 = "));
        Assert.Single(Regex.Matches(listing, "; b1 = "));
        Assert.Equal("b9", oneShot);
        Assert.Contains("; b9 = PlcBits1:#Bit1", listing);
    }

    [Fact]
    public void BitAccess_ExpandsOrGoesThroughMacroByAddressingSpace()
    {
        // With expansion off, the IO bit Xstart is read and written through $plc macros, while the
        // internal $mcr is assigned directly. HeaderDefines emits a macro only for the IO bit.
        StringWriter header = new StringWriter();
        PLC_COMPILER_C compiler = new PLC_COMPILER_C(header, new StringWriter());
        compiler.Reset();
        compiler.AddBit("Xstart", 0, "PORTA", "Bit0");
        compiler.ExpandReplaceMacroBitIO = false;

        Assert.Equal("$plcGetBit_Xstart", compiler.GetBit("Xstart"));
        Assert.Equal("$plcAssignBit_Xstart($mcr)", compiler.AssignBit("Xstart", compiler.GetBit("$mcr")));
        Assert.Equal("$plcSetBit_Xstart", compiler.SetBit("Xstart"));
        Assert.Equal("$mcr = false", compiler.ClearBit("$mcr"));
        compiler.HeaderDefines();
        Assert.Contains("#define $plcGetBit_Xstart Xstart", header.ToString());
        Assert.DoesNotContain("$plcGetBit_$mcr", header.ToString());
    }

    [Fact]
    public void PinLookup_KnownAndUnknownMicro()
    {
        // On the ATmega8, pin 14 resolves to PORTB bit 0. Pin 9 has no port, so its name is kept
        // with an empty port.
        string atmega8 = "MICRO=Atmel AVR ATmega8 28-PDIP\nCYCLE=10000\nIO LIST\n    Ylamp at 14\n    Xstart at 9\nEND\n";
        string listing = CompileVM(WriteLd(Rung("COIL Ylamp 0 0 0"), atmega8));
        Assert.Contains("; Ylamp = PORTB:#Bit0", listing);
        // pin 9 of an ATmega8 is a crystal pin: the IO element stays, with no port
        Assert.Contains("; Xstart = :#Bit0", listing);

        // On a micro with no pin table, every pin resolves to an empty port. The R-prefixed name
        // is written as a RELAY line.
        string unknown = "MICRO=Unknown 8-DIP\nCYCLE=10000\nIO LIST\n    Xstart at 2\n    Rrelay at 3\nEND\n";
        string ld2 = ConvertLD2(WriteLd(Rung("COIL Rrelay 0 0 0"), unknown), "prog.ld2");
        Assert.Contains("INPUT Xstart :#0", ld2);
        Assert.Contains("RELAY Rrelay :#0", ld2);
    }

    [Fact]
    public void Ld_ReadsTheTargetAndEveryElement()
    {
        string[] elements =
        {
            "CONTACTS Xstart 0", "COIL Ylamp 0 0 0", "TON Ton 100000", "TOF Toff 100000", "RTO Trto 100000",
            "CTC Ccount 4", "MOVE Vdest 5", "EQU Vdest 5", "OSR", "OSF", "OPEN", "SHORT", "COMMENT a note",
        };
        // The second rung nests a SERIES inside a PARALLEL, with indents added on top of the four
        // spaces that Rung supplies.
        string rungs = Rung(elements) + Rung("PARALLEL", "    SERIES", "        CONTACTS Xstart 0", "    END", "    SHORT", "END");
        // The extra COMPILED line, appended after the IO list, must also be carried into the LD2
        // header.
        string ld2 = ConvertLD2(WriteLd(rungs, Pic16F877 + "COMPILED=prog.hex\n"), "prog.ld2");
        string[] lines = ld2.Split('\n').Select(line => line.Trim()).ToArray();

        Assert.Contains("CYCLE=10000", lines);
        Assert.Contains("CRYSTAL=4000000", lines);
        Assert.Contains("BAUD=2400", lines);
        Assert.Contains("COMPILED=prog.hex", lines);
        Assert.Equal(2, lines.Count(line => line == "RUNG"));
        // every element is read, and compiles to both outputs (a COMMENT to neither)
        string code = CompileC(rungs);
        // CompileC at the previous line rewrote prog.ld, so this compiles the earlier converted
        // prog.ld2, not the .ld.
        string listing = CompileVM(Path.Combine(dir, "prog.ld2"));
        foreach (string marker in new[] { "CONTACTS", "COIL", "TON", "TOF", "RTO", "CTC", "MOVE", "EQU", "OSR", "OSF", "OPEN", "SHORT", "COMMENT", "PARALLEL", "SERIES" })
        {
            Assert.Contains(lines, line => line.StartsWith(marker));
            // The C output marks each element with a "// BEGIN" line, and the listing marks it
            // with a "; " line.
            Assert.True(marker == "COMMENT" || code.Contains("// BEGIN " + marker), marker);
            Assert.True(marker == "COMMENT" || listing.Contains("; " + marker), marker);
        }
    }

    [Fact]
    public void Move_TellsLiteralsFromVariables()
    {
        // Literal destinations (a number, a negative number, a character) are rejected in the
        // listing, while Vdest as the destination compiles to vmStoreR. The C job reports the same
        // error on the console instead.
        string listing = CompileVM(WriteLd(Rung("MOVE 5 Vdest", "MOVE -1 Vdest", "MOVE 'A' Vdest", "MOVE Vdest 5")));

        Assert.Contains("!!! Error : Move instruction: 5 not a valid destination.", listing);
        Assert.Contains("!!! Error : Move instruction: -1 not a valid destination.", listing);
        Assert.Contains("!!! Error : Move instruction: 'A' not a valid destination.", listing);
        Assert.DoesNotContain("Vdest not a valid destination", listing);
        Assert.Contains("vmStoreR\tVdest", listing);
        Assert.Contains("*ERROR* Move instruction: 5 not a valid destination.", ConsoleOf(() => CompileC(Rung("MOVE 5 Vdest"))));
    }

    // --- reading back what /f:ld2 writes ---

    [Fact]
    public void Rto_IsRead()
    {
        string ld2 = ConvertLD2(WriteLd(Rung("CONTACTS Xstart 0", "RTO Trto 200000")), "prog.ld2");

        // A single match shows the timer line is written exactly once.
        Assert.Single(Regex.Matches(ld2, "RTO Trto 200000"));
        Assert.Contains("// BEGIN RTO Trto", CompileC(Rung("RTO Trto 200000")));
    }

    [Fact]
    public void Ld2_ReadsItsIoListBack()
    {
        string ld = WriteLd(Rung("CONTACTS Xstart 0", "RTO Trto 200000", "COIL Ylamp 0 0 0"));
        string ld2 = ConvertLD2(ld, "prog.ld2");
        // Converting the LD2 output again must reproduce it exactly, and compiling either file
        // must give the same listing.
        string again = ConvertLD2(Path.Combine(dir, "prog.ld2"), "again.ld2");

        Assert.Equal(ld2, again);
        Assert.Single(Regex.Matches(ld2, "IO_LIST"));
        string fromLd = CompileVM(ld);
        Assert.Contains("; Xstart = PORTA:#Bit0", fromLd);
        Assert.Equal(fromLd, CompileVM(Path.Combine(dir, "prog.ld2")));
    }

    [Fact]
    public void OneShots_AreReadBackAfterACompile()
    {
        string ld2 = Path.Combine(dir, "prog.ld2");
        // Pass 1 runs on the loaded program before SaveToFile, and the one-shots must still be
        // present when the saved file is read back.
        PLC plc = new PLC();
        plc.LoadFromFile(WriteLd(Rung("CONTACTS Xstart 0", "OSR", "OSF")));
        PLC_COMPILER_VM compiler = new PLC_COMPILER_VM(new StringWriter());
        compiler.Reset();
        plc.CompilePass1(compiler);
        plc.SaveToFile(ld2);

        string again = ConvertLD2(ld2, "again.ld2");
        Assert.Contains("OSR", again);
        Assert.Contains("OSF", again);
    }

    [Fact]
    public void Comment_IsWrittenOnce()
    {
        // The comment text must not gain a second COMMENT keyword, and it must stay unchanged when
        // converted again.
        string ld2 = ConvertLD2(WriteLd(Rung("COMMENT start motor")), "prog.ld2");

        Assert.Contains("COMMENT start motor", ld2);
        Assert.DoesNotContain("COMMENT COMMENT", ld2);
        Assert.Equal(ld2, ConvertLD2(Path.Combine(dir, "prog.ld2"), "again.ld2"));
    }

    // --- C output ---

    [Fact]
    public void C_SeriesInParallelRunsOnTheBranchBit()
    {
        // The contact inside the series branch clears $parThis0, and the rung result comes from
        // the OR in $parOut0, not from a single branch.
        string code = CompileC(Rung("PARALLEL", "    SERIES", "        CONTACTS Xstart 0", "    END", "    CONTACTS Ylamp 0", "END"));

        Assert.Contains("if ( !Xstart ) $parThis0 = false;", code);
        Assert.DoesNotContain("$rung_top = $parThis0", code);
        Assert.Contains("$rung_top = $parOut0;", code);
    }

    [Fact]
    public void C_PassOneReachesTheItemsOfAParallel()
    {
        // The OSR, timer and counter inside a parallel still get their state allocated. A 100000
        // period on a 10000 cycle counts to 10, declared int8 in the header.
        string code = CompileC(Rung("PARALLEL", "    OSR", "    TON Tbranch 100000", "    CTC Cbranch 3", "END"));
        string header = File.ReadAllText(Path.Combine(dir, "prog.h"));

        Assert.Contains("$osr0 = $scratch;", code);
        Assert.Contains("Cbranch0 = $parThis0;", code);
        Assert.Contains("int8 Tbranch;", header);
    }

    [Fact]
    public void C_OneShotsPulseAndEndTheirStatements()
    {
        // The OSR rung clears $rung_top while its one-shot bit is set. Each one-shot's statement
        // ends with a commented $scratch assignment, twice in all.
        string code = CompileC(Rung("CONTACTS Xstart 0", "OSR") + Rung("CONTACTS Xstart 0", "OSF"));

        Assert.Contains("if ( $osr0 ) $rung_top = false;", code);
        Assert.DoesNotContain("if ( $scratch )", code);
        Assert.Equal(2, Regex.Matches(code, Regex.Escape("$scratch = $rung_top; //")).Count);
    }

    [Fact]
    public void C_TimerPeriodsFollowTheCycleTime()
    {
        // The timer's limit is its period divided by the cycle: 500000 / 1000 = 500, declared
        // int16, while the default cycle of 10000 gives 50.
        string target = Pic16F877.Replace("CYCLE=10000", "CYCLE=1000");

        Assert.Contains("if ( Tdelay < 500 )", CompileC(Rung("TON Tdelay 500000"), target));
        Assert.Contains("int16 Tdelay;", File.ReadAllText(Path.Combine(dir, "prog.h")));
        Assert.Contains("if ( Tdelay < 50 )", CompileC(Rung("TON Tdelay 500000")));
    }

    // --- VM output ---

    [Fact]
    public void VM_WritesBitInstructions()
    {
        // MCR and the rung-top bit are PlcSysBits bits handled with bit instructions, and the coil
        // writes PORTD bit 7 with vmPutBit.
        string listing = CompileVM(WriteLd(Rung("CONTACTS Xstart 0", "MOVE Vdest 5", "EQU Vdest 6", "COIL Ylamp 0 0 0")));

        Assert.Contains("vmSetBit\tPlcSysBits:#MCR", listing);
        Assert.Contains("vmSkipIfBitSet\tPORTA:#Bit0", listing);
        Assert.Contains("vmClearBit\tPlcSysBits:#RungTop", listing);
        Assert.Contains("vmPutBit\tPORTD:#Bit7", listing);
        Assert.DoesNotContain("vmClear\t$rung_top", listing);
    }

    [Fact]
    public void VM_EveryGotoReachesItsOwnLabel()
    {
        // The two rungs together must produce 14 distinct labels, and each vmGoto target must be
        // among them.
        string listing = CompileVM(WriteLd(Rung("TON Ton 100000", "TOF Toff 100000", "RTO Trto 100000", "OSF", "CTC Ccount 4", "MOVE Vdest 5", "EQU Vdest 5")
                                         + Rung("TON Ton2 100000", "MOVE Vdest 6")));
        string[] labels = Regex.Matches(listing, "^(\\w+):", RegexOptions.Multiline).Select(m => m.Groups[1].Value).ToArray();
        string[] targets = Regex.Matches(listing, "vmGoto\t(\\w+)").Select(m => m.Groups[1].Value).Distinct().ToArray();

        Assert.Equal(labels.Length, labels.Distinct().Count());
        Assert.Equal(14, labels.Length);
        Assert.All(targets, target => Assert.Contains(target, labels));
    }

    [Fact]
    public void VM_TofClearsItsCountOnlyWhileItsInputIsTrue()
    {
        string listing = CompileVM(WriteLd(Rung("CONTACTS Xstart 0", "TOF Toff 100000", "COIL Ylamp 0 0 0")));

        foreach (bool input in new[] { false, true })
        {
            // RungTop is fixed to each value in turn, and every path must clear Toff exactly when
            // the input is true. Incrementing must be possible only when it is false.
            List<string[]> paths = Paths(listing, "; TOF", "; COIL", new Dictionary<string, bool> { ["PlcSysBits:#RungTop"] = input });
            Assert.All(paths, path => Assert.Equal(input, path.Contains("vmClear\tToff")));
            Assert.Equal(!input, paths.Any(path => path.Contains("vmInc\tToff")));
        }
    }

    [Fact]
    public void VM_CtcCountsOnlyWhenItsInputIsTrueAndItsStoreBitClear()
    {
        string listing = CompileVM(WriteLd(Rung("CONTACTS Xstart 0", "CTC Ccount 3", "COIL Ylamp 0 0 0")));
        // The counter's store bit is the first vmPutBit after the CTC marker. Its value is fixed
        // in each of the four combinations so that Walk follows it.
        string store = Regex.Match(listing.Substring(listing.IndexOf("; CTC")), "vmPutBit\t(\\S+)").Groups[1].Value;

        foreach (bool input in new[] { false, true })
        {
            foreach (bool stored in new[] { false, true })
            {
                List<string[]> paths = Paths(listing, "; CTC", "; COIL", new Dictionary<string, bool> { ["PlcSysBits:#RungTop"] = input, [store] = stored });
                Assert.All(paths, path => Assert.Equal(input && !stored, path.Contains("vmInc\tCcount")));
            }
        }
    }

    [Fact]
    public void VM_ParallelOrsItsBranches()
    {
        // The parallel must stay in one rung. $parOut0 is cleared, $parThis0 is loaded from
        // RungTop, and the Xstart contact clears $parThis0. Each of the two branches then ORs into
        // $parOut0 by skipping the set when $parThis0 is clear, and $parOut0 is copied back to
        // RungTop.
        string listing = CompileVM(WriteLd(Rung("PARALLEL", "    SERIES", "        CONTACTS Xstart 0", "    END", "    CONTACTS Ylamp 0", "END", "COIL Ylamp 0 0 0")));
        string parThis = BitOf(listing, "$parThis0");
        string parOut = BitOf(listing, "$parOut0");
        string body = listing.Substring(listing.IndexOf("; PARALLEL"));

        Assert.Single(Regex.Matches(listing, "= RUNG ="));
        Assert.Contains("vmClearBit\t" + parOut, body);
        Assert.Contains("vmGetBit\tPlcSysBits:#RungTop\n\t\tvmPutBit\t" + parThis, body);
        Assert.Contains("vmSkipIfBitSet\tPORTA:#Bit0\n\t\tvmClearBit\t" + parThis, body);
        Assert.Equal(2, Regex.Matches(body, "vmSkipIfBitClear\t" + parThis + "\n\t\tvmSetBit\t" + parOut).Count);
        Assert.Contains("vmGetBit\t" + parOut + "\n\t\tvmPutBit\tPlcSysBits:#RungTop", body);
    }
}
